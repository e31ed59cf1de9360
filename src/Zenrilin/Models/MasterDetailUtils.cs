/*
 * Writes a master record and its line-item rows inside one database transaction, for both creating
 * and updating a master-detail form. Before the rows are written, PatchForeignKeys copies the
 * master's key values into the line items' foreign-key columns. It treats
 * formSpec.LineItemsTables[0] as the line-items table and uses its ForeignKeys to map each child
 * column to a master column. Each line item written yields a SheetChangeResult tagged with its
 * ClientId. Any exception rolls the transaction back and is rethrown, so none of that call's
 * writes are committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenrilin.DataProviders;
using Zenrilin.Specification;
using Zenrilin.Controllers;

namespace Zenrilin.Models
{
    public class MasterDetailUtils
    {
        /// <summary>
        /// Maps each master field name to its value, where Fields and Values are parallel arrays,
        /// then overrides the key column with primaryKeyValue. For each line-item insert, every
        /// field that is a foreign-key column gets the mapped master value. For example, an FK
        /// OrderId→Id with primaryKeyValue 42 sets OrderId to 42 in every insert. A ForeignColumn
        /// absent from the map throws KeyNotFoundException.
        /// </summary>
        private static void PatchForeignKeys(Form formSpec, RecordCreationData creationData, string primaryKeyColumnName, object primaryKeyValue)
        {
            Dictionary<string, object> creationDataValueMap = new();
            for (var i = 0; i < creationData.Fields.Length; ++i)
                creationDataValueMap[creationData.Fields[i].Name] = creationData.Values[i];
            creationDataValueMap[primaryKeyColumnName] = primaryKeyValue;

            var fks = formSpec.LineItemsTables[0].ForeignKeys;
            var fkColumnMap = new Dictionary<string, ForeignKey>();
            foreach (var fk in fks)
                fkColumnMap[fk.Column] = fk;

            foreach (var insert in creationData.LineItems.InsertList)
            {
                for (var i = 0; i < insert.Fields.Length; ++i)
                {
                    var column = insert.Fields[i].Name;
                    if (!fkColumnMap.ContainsKey(column))
                        continue;
                    var fk = fkColumnMap[column];
                    var value = creationDataValueMap[fk.ForeignColumn];
                    insert.Values[i] = value;
                }
            }
        }
        
        /// <summary>
        /// For updates, the master value map comes from the changed fields plus the primary-key
        /// values, and a key value wins on a name clash. Updated and inserted line items both get
        /// their foreign-key fields rewritten. For updated items, OldValues gets the same value, so
        /// old and new agree on that column.
        /// </summary>
        private static void PatchForeignKeys(Form formSpec, RecordUpdateData updateData)
        {
            Dictionary<string, object> updateDataValueMap = new();

            for (var i = 0; i < updateData.Fields.Length; ++i)
                updateDataValueMap[updateData.Fields[i].Name] = updateData.Values[i];
            foreach (var pk in updateData.PrimaryKeyValues)
                updateDataValueMap[pk.Column] = pk.Value;

            // Assume at most one line items table for now
            var fks = formSpec.LineItemsTables[0].ForeignKeys;
            var fkColumnMap = new Dictionary<string, ForeignKey>();
            foreach (var fk in fks)
                fkColumnMap[fk.Column] = fk;
            var lineItemsChanges = updateData.LineItemsChanges;
            foreach (var lineItemUpdateData in lineItemsChanges.UpdateList)
            {
                for (var i = 0; i < lineItemUpdateData.Fields.Length; ++i)
                {
                    var column = lineItemUpdateData.Fields[i].Name;
                    if (!fkColumnMap.ContainsKey(column))
                        continue;
                    var fk = fkColumnMap[column];
                    var value = updateDataValueMap[fk.ForeignColumn];
                    lineItemUpdateData.Values[i] = value;
                    lineItemUpdateData.OldValues[i] = value;
                }
            }
            foreach (var creationData in lineItemsChanges.InsertList)
            {
                for (var i = 0; i < creationData.Fields.Length; ++i)
                {
                    var column = creationData.Fields[i].Name;
                    if (!fkColumnMap.ContainsKey(column))
                        continue;
                    var fk = fkColumnMap[column];
                    var value = updateDataValueMap[fk.ForeignColumn];
                    creationData.Values[i] = value;
                }
            }
        }
        
        /// <summary>
        /// Inserts the master row first to get its key, then patches and inserts each line item in
        /// the same transaction. The result carries the master identity string and one
        /// SheetChangeResult per line item, in InsertList order.
        /// </summary>
        public static async Task<MasterDetailResult> CreateMasterDetailRecord(
            string userEmail,
            IStorage storage, string appId,
            Form formSpec, Query querySpec, Connection connectionSpec,
            RecordCreationData creationData, bool returnRecord
        )
        {
            using (IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connectionSpec))
            {
                var mainTable = querySpec.QueryBuilderData.Tables[0];
                var masterRecordIdentityColumnName = DataUtils.GetIdentityColumnName(mainTable);
                var lineItemQuery = await storage.GetQuery(appId, formSpec.LineItemsTables[0].QueryName);
                var lineItemsTable = lineItemQuery.QueryBuilderData.Tables[0];
         
                using (var transaction = dataProvider.CreateTransaction())
                {
                    // Row-level security is set on the transaction before any write in it.
                    if (formSpec.RowLevelSecurityEnabled)
                        await dataProvider.SetRlsUser(transaction, userEmail);
                    try
                    {
                        string masterRecordIdentity = await dataProvider.InsertRecord(transaction,
                            mainTable.Schema, mainTable.Name,
                            creationData.Fields, creationData.Values,
                            masterRecordIdentityColumnName, returnRecord);

                        // With an identity column, the value returned by InsertRecord is the
                        // master key. Otherwise the key must come from the submitted fields, which
                        // is supported only for a single-column primary key.
                        if (masterRecordIdentityColumnName != null)
                            PatchForeignKeys(formSpec, creationData, masterRecordIdentityColumnName, masterRecordIdentity);
                        else
                        {
                            if (mainTable.PrimaryKeyColumns.Items.Count != 1)
                                throw new ApplicationException(String.Format("Unsupported: Table {0}.{1} has {2} primary key columns.",
                                    mainTable.Schema, mainTable.Name, mainTable.PrimaryKeyColumns.Items.Count));
                            var primaryKeyColumn = mainTable.PrimaryKeyColumns.Items[0];
                            // FindIndex yields -1 when the key column is not among the submitted
                            // fields, and indexing Values with -1 then throws.
                            var pkIndex = Array.FindIndex(creationData.Fields, f => f.Name == primaryKeyColumn);
                            PatchForeignKeys(formSpec, creationData, primaryKeyColumn, creationData.Values[pkIndex]);
                        }
                        
                        List<SheetChangeResult> sheetResults = new ();
                        foreach (var lineItem in creationData.LineItems.InsertList)
                        {
                            var lineItemIdentityColumnName = DataUtils.GetIdentityColumnName(lineItemsTable);
                            var identity = await dataProvider.InsertRecord(transaction,
                                lineItemsTable.Schema, lineItemsTable.Name,
                                lineItem.Fields, lineItem.Values,
                                lineItemIdentityColumnName, false);
                            sheetResults.Add(new SheetChangeResult()
                            {
                                ErrorCode = SheetError.Success,
                                ClientId = lineItem.ClientId,
                                Identity = identity
                            });
                        }
                            
                        await transaction.CommitAsync();
                        return new MasterDetailResult()
                        {
                            MasterRecordIdentity = masterRecordIdentity,
                            SheetResult = sheetResults
                        };
                    }
                    catch (Exception)
                    {
                        // Any failure, including one from PatchForeignKeys or the key-count check,
                        // also undoes the master insert.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Applies line-item inserts, then updates, then deletes, and updates the master row last.
        /// Results follow that order, and only inserts carry an Identity. overwrite and
        /// returnRecord apply only to the master update; line-item updates pass false for both.
        /// </summary>
        public static async Task<List<SheetChangeResult>> UpdateMasterDetailRecord(
            string userEmail,
            IStorage storage, string appId,
            Form formSpec, Query querySpec, Connection connectionSpec,
            RecordUpdateData updateData, bool overwrite, bool returnRecord)
        {
            using (IDataProvider dataProvider = ProviderConfig.CreateDataProvider(connectionSpec))
            {
                // This runs before the transaction is created, so a missing foreign-key value
                // throws before anything is written.
                PatchForeignKeys(formSpec, updateData);
                
                var lineItemQuery = await storage.GetQuery(appId, formSpec.LineItemsTables[0].QueryName);
                var lineItemsTable = lineItemQuery.QueryBuilderData.Tables[0];
                var lineItemsChanges = updateData.LineItemsChanges;

                List<SheetChangeResult> sheetChangeResults = new ();
                
                using (var transaction = dataProvider.CreateTransaction())
                {
                    if (formSpec.RowLevelSecurityEnabled)
                        await dataProvider.SetRlsUser(transaction, userEmail);
                    try
                    {
                        foreach (var creationData in lineItemsChanges.InsertList)
                        {
                            var identityColumnName = DataUtils.GetIdentityColumnName(lineItemsTable);
                            var identity = await dataProvider.InsertRecord(transaction,
                                lineItemsTable.Schema, lineItemsTable.Name,
                                creationData.Fields, creationData.Values,
                                identityColumnName, false);
                            sheetChangeResults.Add(new SheetChangeResult()
                            {
                                ErrorCode = SheetError.Success,
                                ClientId = creationData.ClientId,
                                Identity = identity
                            });
                        }

                        foreach (var lineItemUpdateData in lineItemsChanges.UpdateList)
                        {
                            // Each updated or deleted line item must supply the line-item query's
                            // primary keys before its row is touched. A throw here rolls back
                            // every write made so far in this call.
                            RequestVerifier.VerifyPrimaryKeysSupplied(lineItemQuery, lineItemUpdateData.PrimaryKeyValues);
                            await dataProvider.UpdateRecord(transaction,
                                lineItemsTable.Schema, lineItemsTable.Name,
                                lineItemUpdateData.PrimaryKeyValues,
                                lineItemUpdateData.Fields, lineItemsTable.Columns,
                                lineItemUpdateData.OldValues, lineItemUpdateData.Values,
                                false, false);
                            sheetChangeResults.Add(new SheetChangeResult()
                            {
                                ErrorCode = SheetError.Success,
                                ClientId = lineItemUpdateData.ClientId
                            });
                        }

                        foreach (var deletionData in lineItemsChanges.DeleteList)
                        {
                            RequestVerifier.VerifyPrimaryKeysSupplied(lineItemQuery, deletionData.PrimaryKeyValues);
                            await dataProvider.DeleteRecord(transaction,
                                lineItemsTable.Schema, lineItemsTable.Name,
                                deletionData.PrimaryKeyValues,
                                lineItemsTable.Fields);
                            sheetChangeResults.Add(new SheetChangeResult()
                            {
                                ErrorCode = SheetError.Success,
                                ClientId = deletionData.ClientId
                            });
                        }

                        // The master table is the first table of the form's query, and its update
                        // is the last write before commit.
                        var table = querySpec.QueryBuilderData.Tables[0];
                        await dataProvider.UpdateRecord(transaction,
                            table.Schema, table.Name,
                            updateData.PrimaryKeyValues,
                            updateData.Fields, table.Columns,
                            updateData.OldValues, updateData.Values,
                            overwrite, returnRecord);
                        
                        await transaction.CommitAsync();
                        return sheetChangeResults;
                    }
                    catch (Exception)
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }
    }
}
