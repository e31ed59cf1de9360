// Creates in Azure storage (Azurite here) the tables and blob containers the program's storage
// code reads and writes; those that exist are kept. The public account's containers are readable by
// anyone (blob-level access), as the browser opens photos and backgrounds there without a key.
const { TableClient, AzureNamedKeyCredential } = require("@azure/data-tables");
const { BlobServiceClient, StorageSharedKeyCredential } = require("@azure/storage-blob");

const tables = ["connections", "queries", "sheets", "reports", "forms", "dashboards", "authorizations",
  "hosts", "hostapps", "hostowners", "databases", "appproperties", "org", "orgmembers", "orghosts",
  "subscriptions", "payments", "userprofiles", "semanticlayers"];
const privateContainers = ["specs", "temp", "attachments", "files"];
const publicContainers = ["cache", "bgimages"];

async function main() {
  const env = process.env;
  const privateKey = new AzureNamedKeyCredential("kamari", env.ZENRILIN_PRIVATE_STORAGE_ACCOUNT_KEY);
  for (const table of tables) {
    const client = new TableClient(env.ZENRILIN_PRIVATE_STORAGE_TABLE_URL, table, privateKey, { allowInsecureConnection: true });
    await client.createTable();
  }
  const accounts = [
    [env.ZENRILIN_PRIVATE_STORAGE_BLOB_URL, "kamari", env.ZENRILIN_PRIVATE_STORAGE_ACCOUNT_KEY, privateContainers, null],
    [env.ZENRILIN_PUBLIC_BLOB_STORAGE_URL, "pyrgos", env.ZENRILIN_PUBLIC_BLOB_ACCOUNT_KEY, publicContainers, "blob"],
  ];
  for (const [url, account, key, containers, access] of accounts) {
    const service = new BlobServiceClient(url, new StorageSharedKeyCredential(account, key));
    for (const container of containers) {
      const client = service.getContainerClient(container);
      await client.createIfNotExists();
      if (access) await client.setAccessPolicy(access);
    }
  }
}

main().catch(e => { console.error(e.message); process.exit(1); });
