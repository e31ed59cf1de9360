/*
 * Exposes HTTP endpoints for reading and changing the database schema behind one of an app's named
 * connections. Each action logs the call with the caller's email, resolves the connection from
 * storage by app id and connection name, and passes it to SchemaLoader, QueryExecutor or a data
 * provider built by ProviderConfig. The action then wraps the outcome in an HTTP result. Schema
 * lookups need the Builder role, while table data, downloads and all structural changes need
 * DatabaseAdmin. Failures are logged with the exception and returned as an ErrorResult, with
 * status 400 in most actions.
 */
using System;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Serilog;
using Zenrilin.DataProviders;
using Zenrilin.Models;
using Microsoft.AspNetCore.Authorization;
using Zenrilin.Specification;
using System.Linq;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Text;

namespace Zenrilin.Controllers
{
	/// <summary>
	/// The [controller] token makes the base path api/Apps/{appId}/Schema, and each action's
	/// [action] token appends the method name. The appId route value binds to the [FromRoute] appId
	/// parameter of every action, while other simple parameters such as connectionName are taken
	/// from the query string.
	/// </summary>
	[Route("api/Apps/{appId}/[controller]")]
	[ApiController]
	public class SchemaController : ControllerBase
	{
		/// <summary>
		/// In the code shown, storage is used only to look up connections through
		/// StorageUtils.GetConnection.
		/// </summary>
		private readonly IStorage storage;
		private readonly ILogger<SchemaController> logger;

		/// <summary>
		/// The email claim is read again on every access and feeds only log messages, so a missing
		/// claim shows up as null in the log rather than failing the request.
		/// </summary>
		private string UserEmail => User.FindFirstValue( System.Security.Claims.ClaimTypes.Email );

		/// <summary>
		/// Both dependencies are supplied by the ASP.NET Core service container for each request.
		/// </summary>
		public SchemaController( IStorage storage, ILogger<SchemaController> logger )
		{
			this.storage = storage;
			this.logger = logger;
		}

		[Authorize( Roles = "Builder" )]
		[HttpGet( "[action]" )]
		[ProducesResponseType( 200, Type = typeof( System.Collections.Generic.List<SchemaObject> ) )]
		public async Task<ActionResult> GetTables( [FromRoute] string appId, string connectionName )
		{
			// The start is logged before the try block, so the attempt is recorded even when the
			// connection lookup fails; the catch then adds an error entry with the exception.
			logger.LogInformation( "[{Operation}] {UserEmail} fetched tables in connection [{ConnectionName}] app {AppId}",
				"GetTables", UserEmail, connectionName, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				SchemaLoader loader = new SchemaLoader( conn );
				var results = await loader.GetTables().ConfigureAwait( false );
				return Ok( results );
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"GetTables", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// Unlike GetTables, this also lists views and needs the DatabaseAdmin role rather than
		/// Builder.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpGet( "[action]" )]
		[ProducesResponseType( 200, Type = typeof( System.Collections.Generic.List<SchemaObject> ) )]
		public async Task<ActionResult> GetTablesAndViews( [FromRoute] string appId, string connectionName )
		{
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				SchemaLoader loader = new SchemaLoader( conn );
				var results = await loader.GetTablesAndViews().ConfigureAwait( false );
				// Logging only after the load succeeds lets the entry include the number of
				// objects found; a failed call leaves just the error entry.
				logger.LogInformation( "[{Operation}] {UserEmail} fetched tables and views in connection [{ConnectionName}] app {AppId}, found {Count}",
					"GetTablesAndViews", UserEmail, connectionName, appId, results.Count() );
				return Ok( results );
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"GetTablesAndViews", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// The schema object is posted in the body because it names the table whose columns are
		/// wanted.
		/// </summary>
		[Authorize( Roles = "Builder" )]
		[HttpPost( "[action]" )]
		[ProducesResponseType( 200, Type = typeof( SchemaObject ) )]
		public async Task<ActionResult> GetTableColumns( [FromRoute] string appId, string connectionName, [FromBody] SchemaObject schemaObject )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} fetched table columns in connection [{ConnectionName}] in app {AppId}",
				"GetTableColumns", UserEmail, connectionName, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				var schemaLoader = new SchemaLoader( conn );
				// FillInTableMetadata fills in the posted object itself, and that same instance is
				// returned, so fields the client sent come back alongside the loaded metadata.
				await schemaLoader.FillInTableMetadata( schemaObject ).ConfigureAwait( false );
				return Ok( schemaObject );
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"GetTableColumns", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// ApplicationException is answered with 400 and any other exception with 500. The specific
		/// catch must come first, because C# rejects a general catch placed ahead of a more
		/// specific one.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpPost( "[action]" )]
		[ProducesResponseType( 200, Type = typeof( QueryResult ) )]
		public async Task<ActionResult> GetTableData( [FromRoute] string appId, string connectionName, [FromBody] SchemaObject schemaObject, int maxRows )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} fetched table data in app {AppId}",
				"GetTableData", UserEmail, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				// Only Schema and ObjectName are read from the posted object, and maxRows is
				// passed through unchanged to ReadTable.
				var queryResults = await QueryExecutor.ReadTable( conn, schemaObject.Schema, schemaObject.ObjectName, maxRows ).ConfigureAwait( false );
				return Ok( queryResults );
			}
			catch ( ApplicationException x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"GetTableData", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"GetTableData", UserEmail, appId );
				return StatusCode( 500, new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// Its query keys are connection and max, not connectionName and maxRows as in the other
		/// actions, and file sets the name the browser saves the download under.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpGet( "[action]" )]
		public async Task<ActionResult> DownloadTable( [FromRoute] string appId, string connection, string schema, string table, string file, int max )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} downloaded table in app {AppId}",
				"DownloadTable", UserEmail, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connection );
				string data = await QueryExecutor.GetTableAsCsv( conn, schema, table, max ).ConfigureAwait( false );
				// The whole CSV is built as one string and then encoded to UTF-8 bytes, so the
				// full table result is held in memory before anything is sent.
				byte[] content = Encoding.UTF8.GetBytes( data );
				// Passing a download name makes the response an attachment with that file name and
				// the text/csv content type.
				return File( content, "text/csv", file );
			}
			catch ( ApplicationException x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"DownloadTable", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"DownloadTable", UserEmail, appId );
				return StatusCode( 500, new ErrorResult( x ) );
			}
		}

		[Authorize( Roles = "Builder" )]
		[HttpGet( "[action]" )]
		[ProducesResponseType( 200, Type = typeof( System.Collections.Generic.List<ForeignKey> ) )]
		public async Task<ActionResult> GetForeignKeys( [FromRoute] string appId, string connectionName )
		{
			// Foreign keys are loaded for the whole connection, not for a single table.
			logger.LogInformation( "[{Operation}] {UserEmail} fetched foreign keys in app {AppId}",
				"GetForeignKeys", UserEmail, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				var schemaLoader = new SchemaLoader( conn );
				var results = await schemaLoader.GetForeignKeys().ConfigureAwait( false );
				return Ok( results );
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"GetForeignKeys", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		#region Table Updates - DDL

		/// <summary>
		/// The table name comes from the query string and the column definitions from the body; no
		/// schema name is passed to the provider.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpPost( "[action]" )]
		public async Task<ActionResult> CreateTable( [FromRoute] string appId, string connectionName, string tableName, [FromBody] Column[] columns )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} created table [{TableName}] in app {AppId}",
				"CreateTable", UserEmail, tableName, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				// Because the using block sits inside the try, the provider is disposed as soon as
				// the awaited call finishes or throws, before the catch block logs the failure.
				using ( IDataProvider provider = ProviderConfig.CreateDataProvider( conn ) )
				{
					await provider.CreateTable( tableName, columns, null );
					return Ok();
				}
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"CreateTable", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// The response body is the row count returned by the provider.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpPost( "[action]" )]
		[ProducesResponseType( 200, Type = typeof( int ) )]
		public async Task<ActionResult> CopyTable( [FromRoute] string appId, string connectionName, [FromBody] TableCopyMapping mapping )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} copied table [{SourceTable}] to [{DestTable}] in app {AppId}",
				"CopyTable", UserEmail, mapping.SourceTable, mapping.DestTable, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				using ( IDataProvider provider = ProviderConfig.CreateDataProvider( conn ) )
				{
					// The count is logged before being returned, so the log records how many rows
					// were copied into the destination table.
					int rowsCopied = await provider.CopyTable( mapping );
					logger.LogInformation( "[{Operation}] {RowCount} rows copied into [{DestTable}] for {UserEmail} in app {AppId}",
						"CopyTable", rowsCopied, mapping.DestTable, UserEmail, appId );
					return Ok( rowsCopied );
				}
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"CopyTable", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// The single column definition is read from the body, while schema and table names come
		/// from the query string.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpPost( "[action]" )]
		public async Task<ActionResult> AddColumn( [FromRoute] string appId, string connectionName, string schemaName, string tableName, [FromBody] Column column )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} added a column in table [{TableName}] in app {AppId}",
				"AddColumn", UserEmail, tableName, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				using ( IDataProvider provider = ProviderConfig.CreateDataProvider( conn ) )
				{
					await provider.AddColumn( schemaName, tableName, column );
					return Ok();
				}
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"AddColumn", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// Mapped to HTTP DELETE, so clients must send the schema and table names as query
		/// parameters.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpDelete( "[action]" )]
		public async Task<ActionResult> DropTable( [FromRoute] string appId, string connectionName, string schemaName, string tableName )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} dropped table [{TableName}] in connection [{Connection}] in app {AppId}",
				"DropTable", UserEmail, tableName, connectionName, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				using ( IDataProvider provider = ProviderConfig.CreateDataProvider( conn ) )
				{
					await provider.DropTable( schemaName, tableName ).ConfigureAwait( false );
					return Ok();
				}
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"DropTable", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// The column is identified only by schema, table and column name, which are forwarded to
		/// the provider unchanged.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpDelete( "[action]" )]
		public async Task<ActionResult> DropColumn( [FromRoute] string appId, string connectionName, string schemaName, string tableName, string columnName )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} dropped column [{ColumnName}] in table [{TableName}] in app {AppId}",
				"DropColumn", UserEmail, columnName, tableName, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				using ( IDataProvider provider = ProviderConfig.CreateDataProvider( conn ) )
				{
					await provider.DropColumn( schemaName, tableName, columnName ).ConfigureAwait( false );
					return Ok();
				}
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"DropColumn", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// Only the column name and new length are supplied by the client; the rest of the table
		/// description is loaded from the database.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpDelete( "[action]" )]
		public async Task<ActionResult> ResizeColumn( [FromRoute] string appId, string connectionName, string schemaName, string tableName, string columnName, int newLength )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} resized column [{ColumnName}] in table [{TableName}] in app {AppId}",
				"ResizeColumn", UserEmail, columnName, tableName, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				using ( IDataProvider provider = ProviderConfig.CreateDataProvider( conn ) )
				{
					// Table metadata is loaded into a fresh schema object first, so the provider
					// receives the full table description rather than only the schema and table
					// names.
					var schemaLoader = new SchemaLoader( conn );
					var schemaObject = new SchemaObject { Schema = schemaName, ObjectName = tableName };
					await schemaLoader.FillInTableMetadata( schemaObject ).ConfigureAwait( false );
					var columnSpec = schemaObject.Columns.Find( c => c.Name == columnName );
					await provider.ResizeColumn( schemaObject, columnName, newLength ).ConfigureAwait( false );
					return Ok();
				}
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"ResizeColumn", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// The first three names identify the referencing column and the last three the referenced
		/// column, and they are forwarded to the provider in that same order.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpPost( "[action]" )]
		public async Task<ActionResult> AddRelationship( [FromRoute] string appId, string connectionName, string schema, string table, string column,
			string foreignSchema, string foreignTable, string foreignColumn )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} added a relationship in app {AppId}",
				"AddRelationship", UserEmail, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				using ( IDataProvider provider = ProviderConfig.CreateDataProvider( conn ) )
				{
					await provider.AddRelationship( schema, table, column, foreignSchema, foreignTable, foreignColumn ).ConfigureAwait( false );
					return Ok();
				}
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"AddRelationship", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}

		/// <summary>
		/// The constraint is removed by name within the given schema and table.
		/// </summary>
		[Authorize( Roles = "DatabaseAdmin" )]
		[HttpDelete( "[action]" )]
		public async Task<ActionResult> DropForeignKeyConstraint( [FromRoute] string appId, string connectionName, string schemaName, string tableName, string constraintName )
		{
			logger.LogInformation( "[{Operation}] {UserEmail} dropped a foreign key constraint in app {AppId}",
				"DropForeignKeyConstraint", UserEmail, appId );
			try
			{
				var conn = await StorageUtils.GetConnection( storage, appId, connectionName );
				using ( IDataProvider provider = ProviderConfig.CreateDataProvider( conn ) )
				{
					await provider.DropForeignKeyConstraint( schemaName, tableName, constraintName ).ConfigureAwait( false );
					return Ok();
				}
			}
			catch ( Exception x )
			{
				logger.LogError( x, "[{Operation}] failed for {UserEmail} in app {AppId}",
					"DropForeignKeyConstraint", UserEmail, appId );
				return BadRequest( new ErrorResult( x ) );
			}
		}
		#endregion
	}
}
