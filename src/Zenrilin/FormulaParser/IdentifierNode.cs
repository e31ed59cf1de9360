using System;

namespace FormulaParser
{
	/// <summary>
	/// A node representing a static class name (for example 'Math' or 'Encoding')
	/// or an enum value (for example Color.Red) or a property on a static
	/// class with zero arguments (for example, DateTime.Now)
	/// or an identifier represeting a constant value or property.
	/// </summary>
	internal class IdentifierNode : Node
	{
		private string identifier;
		/// <summary>
		/// Set once Resolve has run, even when the resolver found nothing, so the lookup is not
		/// repeated.
		/// </summary>
		private bool resolved;
		private System.Reflection.PropertyInfo propertyInfo; // Only used when the identifier references a static property.
		private Type classOrEnumType; // Only used when the identifier refers to a class or enum.

		public IdentifierNode(string identifier, int sourceIndex) : base(sourceIndex)
		{
			this.identifier = identifier;
		}

		public string Identifier
		{
			get { return identifier; }
		}

		private void Resolve(IResolver resolver)
		{
			var memberInfo = resolver.ResolveIdentifier(identifier);
			if (memberInfo != null)
			{
				// A PropertyInfo takes precedence; otherwise the member is kept only if it is a
				// Type. Any other member kind leaves both fields null, and the identifier goes to
				// the resolver as a plain value.
				if ((propertyInfo = memberInfo as System.Reflection.PropertyInfo) == null)
					classOrEnumType = memberInfo as System.Type;
			}
			resolved = true;
		}

		public override void Validate(IResolver resolver)
		{
			GetResultType(resolver);
		}

		public override Type GetResultType(IResolver resolver)
		{
			if (!resolved)
				Resolve(resolver);
			if (propertyInfo != null)
				return propertyInfo.PropertyType;
			if (classOrEnumType != null)
				return classOrEnumType;
			return resolver.GetIdentifierType(identifier);
		}


		public override object Execute(IResolver resolver)
		{
			if (!resolved)
				Resolve(resolver);
			// The target is null because only static properties are resolved here.
			if (propertyInfo != null)
				return propertyInfo.GetValue(null, null);
			if (classOrEnumType != null)
				return classOrEnumType;
			return resolver.GetIdentifierValue(identifier);
		}


		public override string ToJavaScript(IResolver resolver)
		{
			// Does not call Resolve, so it relies on Validate, GetResultType or Execute having run
			// first; otherwise the identifier is treated as a resolver value. A non-string value
			// from the resolver throws InvalidCastException on the cast.
			if( propertyInfo != null || classOrEnumType != null )
				return identifier;
			else
				return (string)resolver.GetIdentifierValue(identifier);	// Should be a string constant that the resolver can provide.
		}

		public override string ToString()
		{
			return identifier;
		}
	}
}
