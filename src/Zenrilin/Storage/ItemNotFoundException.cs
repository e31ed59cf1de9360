using System;

namespace Zenrilin.Storage;

public class ItemNotFoundException : ApplicationException
{
    public ItemNotFoundException() : base("The item was not found.") { }
    public ItemNotFoundException(string message) : base(message) { }
}
