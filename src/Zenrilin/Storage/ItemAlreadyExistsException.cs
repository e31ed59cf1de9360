/*
 * Exception reporting that an item with the same name already exists.
 */
using System;

namespace Zenrilin.Storage;

public class ItemAlreadyExistsException : ApplicationException
{
    public ItemAlreadyExistsException() : base("An item with the same name already exists.") { }
    public ItemAlreadyExistsException(string message) : base(message) { }
}
