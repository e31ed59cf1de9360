/*
 * Marker attribute with no members, so it carries no data or behavior.
 */
using System;

namespace Zenrilin.Attributes
{
	public class ClientLibHiddenAttribute : Attribute
	{
	}
}
