/*
 * An ApplicationException subtype that carries only a message, with no extra data.
 */
using System;

namespace Zenrilin.DataProviders
{
	public class SqlSafetyException:ApplicationException
	{
		public SqlSafetyException(string message):base(message)
		{
		}
	}
}
