/*
 * Chooses and configures the data provider for a stored connection from its provider name, matched
 * without regard to case, and supplies display names and validity checks for the same set of
 * names.
 */
using System;

namespace Zenrilin.DataProviders
{
	internal class ProviderConfig
	{
		/// <summary>
		/// The names match those in GetProviderFriendlyName and IsValidProvider; an unknown name
		/// throws ApplicationException before any settings are applied.
		/// </summary>
		public static IDataProvider CreateDataProvider(Zenrilin.Specification.Connection connection)
		{
			IDataProvider provider;
			switch (connection.ProviderName.ToUpper())
			{
				case "SQL":
					provider = new SqlServerProvider();
					break;
				case "MYSQL":
					provider = new MySqlProvider();
					break;
				case "ORACLE":
					provider = new OracleProvider();
					break;
				case "POSTGRES":
					provider = new PostgresProvider();
					break;
				case "SQLITE":
					provider = new SqliteProvider();
					break;
				case "CLICKHOUSE":
					provider = new ClickHouseProvider();
					break;

				default:
					throw new ApplicationException(string.Format("Unknown data provider: {0}", connection.ProviderName));
			}

			// Connection string and credentials are set on every provider through the shared
			// interface.
			provider.ConnectionString = connection.ConnectionString;
			provider.Credentials = new Credentials(connection.UserName, connection.Password);
			return provider;
		}

		public static string GetProviderFriendlyName(string providerName)
		{
			switch (providerName.ToUpper())
			{
				case "SQL": return "SQL Server";
				case "ORACLE": return "Oracle";
				case "MYSQL": return "MySQL";
				case "POSTGRES": return "PostgreSQL";
				case "SQLITE": return "SQLite";
				case "CLICKHOUSE": return "ClickHouse";
				// Unknown names come back unchanged rather than raising an error.
				default: return providerName;
			}
		}

		/// <summary>
		/// Checks if a provider name is valid (case-insensitive)
		/// </summary>
		public static bool IsValidProvider(string providerName)
		{
			if (string.IsNullOrEmpty(providerName))
				return false;
			
			// Takes the same six names as CreateDataProvider, so a true result means that method
			// will not reject the name.
			string upper = providerName.ToUpper();
			return upper == "SQL" || upper == "ORACLE" || upper == "MYSQL" || 
				   upper == "POSTGRES" || upper == "SQLITE" || upper == "CLICKHOUSE";
		}
	}
}
