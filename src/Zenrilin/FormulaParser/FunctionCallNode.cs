/*
 * Two expression nodes of the formula tree: calls of functions or of a type's methods, and
 * comparisons. Each follows the same cycle: Validate checks the children and then the node itself,
 * GetResultType gives its static type, Execute evaluates it against the resolver, and ToJavaScript
 * writes equivalent script. A call finds its method afresh through the resolver each time, from
 * its arguments' result types, so one name can reach different overloads. A comparison checks
 * operand types when validated, and handles NULL and mixed numeric kinds itself when executed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FormulaParser
{
	/// <summary>
	/// A call of a function of the function table (FUNCTION(a, b)), or with a DeclaringType, of a
	/// method of that type.
	/// </summary>
	internal class FunctionCallNode : Node
	{
		private readonly string functionName;
		private readonly List<Node> arguments;

		public FunctionCallNode(string functionName, List<Node> arguments, int sourceIndex) : base(sourceIndex)
		{
			this.functionName = functionName;
			this.arguments = arguments;
		}

		/// <summary>
		/// The type whose method is called; null for the functions of the function table.
		/// </summary>
		public Type DeclaringType { get; set; }

		/// <summary>
		/// Arguments are validated before the call itself, so a fault inside an argument is
		/// reported at its own position. The function-table check uses the upper-case name, and
		/// Resolve then throws if no method fits.
		/// </summary>
		public override void Validate(IResolver resolver)
		{
			foreach (Node argument in arguments)
				argument.Validate(resolver);
			if (DeclaringType == null)
				Functions.VerifyArguments(functionName.ToUpperInvariant(), arguments);
			Resolve(resolver);
		}

		public override Type GetResultType(IResolver resolver)
		{
			// Inference from the function table comes first; only when it answers nothing is the
			// matched method's return type used.
			if (DeclaringType == null && Functions.TryInferReturnType(resolver, functionName.ToUpperInvariant(), arguments, out Type type))
				return type;
			return Resolve(resolver).ReturnType;
		}

		public override object Execute(IResolver resolver) => Execute(null, resolver);

		public object Execute(object instance, IResolver resolver)
		{
			// Every argument is evaluated before the call, so the function cannot skip any of
			// them.
			object[] values = arguments.Select(a => a.Execute(resolver)).ToArray();
			try
			{
				// The instance is the target for a member function; the one-argument Execute
				// passes null.
				return Resolve(resolver).Invoke(instance, values);
			}
			catch (TargetInvocationException e) when (e.InnerException != null)
			{
				// An exception thrown inside the invoked method is rethrown as a parser error
				// carrying the function name and this call's position; other failures pass through
				// unchanged.
				throw new ParserException($"{functionName}: {e.InnerException.Message}", SourceIndex);
			}
		}

		public override string ToJavaScript(IResolver resolver)
		{
			// Only function-table calls may be inlined; when InlineFunction answers null, the call
			// is written as NAME(args).
			string inlined = DeclaringType == null ? Functions.InlineFunction(functionName.ToUpperInvariant(), arguments, resolver) : null;
			return inlined ?? $"{functionName.ToUpperInvariant()}({string.Join(", ", arguments.Select(a => a.ToJavaScript(resolver)))})";
		}

		public override string ToString() => $"{functionName.ToUpperInvariant()}({string.Join(", ", arguments.Select(a => a.ToString()))})";

		private MethodInfo Resolve(IResolver resolver)
		{
			// Argument types come from each argument's GetResultType, so the argument trees are
			// typed again on every resolve.
			Type[] argumentTypes = arguments.Select(a => a.GetResultType(resolver)).ToArray();
			MethodInfo method = DeclaringType == null
				? resolver.ResolveFunction(functionName, argumentTypes)
				: resolver.ResolveMemberFunction(DeclaringType, functionName, argumentTypes);
			// For example, foo(1, "a") with no matching method gives Unknown function FOO(Int32,
			// String).
			return method ?? throw new ParserException(
				$"Unknown function {functionName.ToUpperInvariant()}({string.Join(", ", argumentTypes.Select(t => t.Name))}).", SourceIndex);
		}
	}

	/// <summary>
	/// A comparison of two numbers, texts, dates or truth values; = and &lt;&gt; also compare with
	/// NULL. The result is a truth value.
	/// </summary>
	internal class RelationalNode : Node
	{
		private readonly RelationalOperator op;
		private readonly Node left, right;

		public RelationalNode(RelationalOperator op, Node left, Node right, int sourceIndex) : base(sourceIndex)
		{
			this.op = op;
			this.left = left;
			this.right = right;
		}

		public override void Validate(IResolver resolver)
		{
			left.Validate(resolver);
			right.Validate(resolver);
			Type l = left.GetResultType(resolver), r = right.GetResultType(resolver);
			bool equality = op is RelationalOperator.Equals or RelationalOperator.NotEquals;
			// Allowed: two numbers of any numeric kinds; two strings or two dates; two bools, only
			// for = and <>; and, only for = and <>, anything against an object-typed side. E.g. 1
			// < 2.5 passes, while "a" = 1 and TRUE < FALSE throw.
			bool comparable = (IsNumber(l) && IsNumber(r)) || (l == r && (l == typeof(string) || l == typeof(DateTime) || (equality && l == typeof(bool))))
				|| (equality && (l == typeof(object) || r == typeof(object)));
			if (!comparable)
				throw new ParserException("type mismatch", SourceIndex);
		}

		public override Type GetResultType(IResolver resolver) => typeof(bool);

		public override object Execute(IResolver resolver)
		{
			object l = left.Execute(resolver), r = right.Execute(resolver);
			// With NULL on either side, = is true only for NULL = NULL, <> is its negation, and
			// every ordering comparison is false.
			if (l == null || r == null)
				return op switch
				{
					RelationalOperator.Equals => l == null && r == null,
					RelationalOperator.NotEquals => !(l == null && r == null),
					_ => false
				};
			// Numbers compare as doubles, so 1 = 1.0 is true; strings compare by code unit, so "B"
			// < "a"; anything else uses the left value's IComparable.
			int comparison = IsNumber(l.GetType()) && IsNumber(r.GetType())
				? Convert.ToDouble(l).CompareTo(Convert.ToDouble(r))
				: l is string ls && r is string rs ? string.CompareOrdinal(ls, rs) : ((IComparable)l).CompareTo(r);
			return op switch
			{
				RelationalOperator.Equals => comparison == 0,
				RelationalOperator.NotEquals => comparison != 0,
				RelationalOperator.LessThan => comparison < 0,
				RelationalOperator.LessThanEquals => comparison <= 0,
				RelationalOperator.GreaterThan => comparison > 0,
				_ => comparison >= 0,
			};
		}

		public override string ToJavaScript(IResolver resolver)
		{
			string symbol = op switch
			{
				RelationalOperator.Equals => "==",
				RelationalOperator.NotEquals => "!=",
				RelationalOperator.LessThan => "<",
				RelationalOperator.LessThanEquals => "<=",
				RelationalOperator.GreaterThan => ">",
				_ => ">=",
			};
			// Operands are wrapped in parentheses so that their own operators cannot bind to the
			// comparison.
			return $"({left.ToJavaScript(resolver)}) {symbol} ({right.ToJavaScript(resolver)})";
		}

		private static bool IsNumber(Type t) => t == typeof(int) || t == typeof(double) || t == typeof(float) || t == typeof(long) || t == typeof(decimal);
	}
}
