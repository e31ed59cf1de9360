using System;


namespace FormulaParser
{
	/// <summary>
	/// A node representing the operator 'dot' (.). This operator is used to invoke
	/// a method or property on an object. This operator cannot be used in formulas,
	/// but can be used internally in the AST. When a function is to be executed
	/// on an object, the AST is constructed like this:
	/// 1) Make root node of type DotNode.
	/// 2) Make left node an expression that creates an instance of the
	///    class that the function is a member of. This can be an IdentifierNode
	///    node for static classes, a ConstantNode (containing the value of the class instance)
	///    for runtime objects, or some other expression that returns a class instance.
	/// 3) Make right node a FunctionCallNode.
	/// </summary>
	internal class DotNode : Node
	{
		/// <summary>
		/// Right must be an IdentifierNode or a FunctionCallNode; GetResultType and Execute cast
		/// anything that is not an IdentifierNode to FunctionCallNode.
		/// </summary>
		private Node left, right;

		public DotNode(Node left, Node right, int sourceIndex) : base(sourceIndex)
		{
			this.left = left;
			this.right = right;
		}


		public override void Validate(IResolver resolver)
		{
			left.Validate(resolver);
			Type leftType = left.GetResultType(resolver);

			if (right is IdentifierNode)
			{
				IdentifierNode rightIdentifierNode = (IdentifierNode)right;
				// The member type is looked up here only so the resolver checks the member against
				// leftType; the returned type is not kept.
				resolver.GetMemberType(leftType, rightIdentifierNode.Identifier);
			}
			else if (right is FunctionCallNode)
			{
				FunctionCallNode rightFunctionCallNode = (FunctionCallNode)right;
				// Uses the static type of the left side; Execute later replaces it with the
				// runtime type of the instance.
				rightFunctionCallNode.DeclaringType = left.GetResultType(resolver);
				// We don't invoke right.Validate here. There is no need to validate
				// the parameters because those don't depend on what type the instance has.
			}
		}

		public override System.Type GetResultType(IResolver resolver)
		{
			Type leftType = left.GetResultType(resolver);
			if (right is IdentifierNode)
			{
				IdentifierNode rightIdentifierNode = (IdentifierNode)right;
				return resolver.GetMemberType(leftType, rightIdentifierNode.Identifier);
			}
			else
			{
				FunctionCallNode rightFunctionCallNode = (FunctionCallNode)right;
				rightFunctionCallNode.DeclaringType = leftType;
				return rightFunctionCallNode.GetResultType(resolver);
			}
		}

		public override object Execute(IResolver resolver)
		{
			object leftResult = left.Execute(resolver);
			// A null instance has no members to read or call, so the error names both sides by
			// their source text.
			if (leftResult == null)
			{
				throw new Exception(string.Format("Formula error: Cannot get value of {0}.{1} because {0} is Null.",
					left.ToString(), right.ToString()));
			}
			if (right is IdentifierNode)
			{
				IdentifierNode rightIdentifierNode = (IdentifierNode)right;
				return resolver.GetMemberValue(leftResult, rightIdentifierNode.Identifier);
			}
			else
			{
				FunctionCallNode rightFunctionCallNode = (FunctionCallNode)right;
				// The runtime type can be more derived than the type inferred during validation,
				// so the call binds against the actual instance.
				rightFunctionCallNode.DeclaringType = leftResult.GetType();
				return rightFunctionCallNode.Execute(leftResult, resolver);
			}
		}


		public override string ToJavaScript(IResolver resolver)
		{
			var retval = new System.Text.StringBuilder();
			retval.Append(left.ToJavaScript(resolver));
			retval.Append('.');
			// The right side is written as its source text and is not passed through ToJavaScript.
			retval.Append(right.ToString());
			return retval.ToString();
		}
	}
}
