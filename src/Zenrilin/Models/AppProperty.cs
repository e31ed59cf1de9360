/*
 * Plain holder pairing a settable string name with a settable string value.
 */
namespace Zenrilin.Models;

public class AppProperty
{
	public string Name { get; set; }
	public string Value { get; set; }
}
