/*
 * Recursive-descent parser that turns formula text into a tree of nodes. There is one method per
 * precedence level, and each calls the next tighter level for its operands. Tokens come from the
 * Scanner through a stream with lookahead: each level peeks at the next token and reads it only
 * when it belongs to that level. Parse requires the whole formula to be consumed. Util checks the
 * names that formulas may use.
 */
using System;
using System.Collections.Generic;

namespace FormulaParser
{
	/// <summary>
	/// Reads a formula into a node tree. From the loosest binding to the tightest: ||, &amp;&amp;,
	/// prefix !, one comparison, &amp; (concatenation), + and -, * / \ %, prefix minus, then numbers,
	/// text, TRUE/FALSE/NULL, field names, function calls NAME(a, b) and parentheses. Binary
	/// operators group from the left.
	/// </summary>
	public static class Parser
	{
		public static Node Parse(string formula)
		{
			var tokens = new TokenStreamWithLookahead(new Scanner(formula));
			Node node = ParseOr(tokens);
			// Anything left after a complete expression is an error, e.g. 1 2 throws Unexpected
			// Integer.
			Token rest = tokens.Read();
			if (rest.TokenType != TokenType.Eof)
				throw new ParserException("Unexpected " + Describe(rest) + ".", rest.SourceIndex);
			return node;
		}

		private static Node ParseOr(TokenStreamWithLookahead tokens)
		{
			Node left = ParseAnd(tokens);
			// The loop builds left-nested nodes, so a || b || c becomes (a || b) || c.
			while (tokens.Lookahead(0).TokenType == TokenType.Or)
			{
				Token op = tokens.Read();
				left = new OrNode(left, ParseAnd(tokens), op.SourceIndex);
			}
			return left;
		}

		private static Node ParseAnd(TokenStreamWithLookahead tokens)
		{
			Node left = ParseNot(tokens);
			while (tokens.Lookahead(0).TokenType == TokenType.And)
			{
				Token op = tokens.Read();
				left = new AndNode(left, ParseNot(tokens), op.SourceIndex);
			}
			return left;
		}

		private static Node ParseNot(TokenStreamWithLookahead tokens)
		{
			// Not binds looser than comparison and calls itself, so !a = b reads as !(a = b) and
			// !!x as !(!x).
			if (tokens.Lookahead(0).TokenType == TokenType.Not)
			{
				Token op = tokens.Read();
				return new NotNode(ParseNot(tokens), op.SourceIndex);
			}
			return ParseComparison(tokens);
		}

		private static Node ParseComparison(TokenStreamWithLookahead tokens)
		{
			Node left = ParseConcatenation(tokens);
			if (tokens.Lookahead(0).TokenType == TokenType.RelationalOperator)
			{
				Token op = tokens.Read();
				left = new RelationalNode((RelationalOperator)op.Value, left, ParseConcatenation(tokens), op.SourceIndex);
				// Only one comparison is allowed per level, so a < b < c throws at the second
				// operator; wrapping the first comparison in parentheses lets it parse.
				if (tokens.Lookahead(0).TokenType == TokenType.RelationalOperator)
					throw new ParserException("Comparisons cannot be chained; combine them with &&.", tokens.Lookahead(0).SourceIndex);
			}
			return left;
		}

		private static Node ParseConcatenation(TokenStreamWithLookahead tokens)
		{
			Node left = ParseAdditive(tokens);
			// & sits below + and -, so "n" & 1 + 2 joins "n" with the result of 1 + 2.
			while (tokens.Lookahead(0).TokenType == TokenType.Concatenate)
			{
				Token op = tokens.Read();
				left = new ConcatenationNode(left, ParseAdditive(tokens), op.SourceIndex);
			}
			return left;
		}

		private static Node ParseAdditive(TokenStreamWithLookahead tokens)
		{
			Node left = ParseMultiplicative(tokens);
			while (tokens.Lookahead(0).TokenType is TokenType.Plus or TokenType.Minus)
			{
				Token op = tokens.Read();
				Node right = ParseMultiplicative(tokens);
				// Subtraction groups from the left, so 5 - 2 - 1 is (5 - 2) - 1, which is 2.
				left = op.TokenType == TokenType.Plus ? new AdditionNode(left, right, op.SourceIndex) : new SubtractionNode(left, right, op.SourceIndex);
			}
			return left;
		}

		private static Node ParseMultiplicative(TokenStreamWithLookahead tokens)
		{
			Node left = ParseUnary(tokens);
			while (tokens.Lookahead(0).TokenType is TokenType.Multiply or TokenType.Divide or TokenType.IntegerDivide or TokenType.Mod)
			{
				Token op = tokens.Read();
				Node right = ParseUnary(tokens);
				// A token reaching the default arm can only be %, since the loop admits just these
				// four kinds.
				left = op.TokenType switch
				{
					TokenType.Multiply => new MultiplicationNode(left, right, op.SourceIndex),
					TokenType.Divide => new DivisionNode(left, right, op.SourceIndex),
					TokenType.IntegerDivide => new IntegerDivisionNode(left, right, op.SourceIndex),
					_ => new ModNode(left, right, op.SourceIndex),
				};
			}
			return left;
		}

		private static Node ParseUnary(TokenStreamWithLookahead tokens)
		{
			Token next = tokens.Lookahead(0);
			// Unary minus binds tighter than *, so -2 * 3 is (-2) * 3; a prefix plus is dropped
			// without making a node.
			if (next.TokenType == TokenType.Minus)
			{
				tokens.Read();
				return new NegationNode(ParseUnary(tokens), next.SourceIndex);
			}
			if (next.TokenType == TokenType.Plus)
			{
				tokens.Read();
				return ParseUnary(tokens);
			}
			return ParsePrimary(tokens);
		}

		private static Node ParsePrimary(TokenStreamWithLookahead tokens)
		{
			Token token = tokens.Read();
			switch (token.TokenType)
			{
				case TokenType.Integer:
				case TokenType.Double:
				case TokenType.String:
				case TokenType.Boolean:
				case TokenType.Null:
					return new ConstantNode(token, token.SourceIndex);
				case TokenType.OpenParen:
					// Parentheses send a full expression back to the lowest level, and no node
					// marks them.
					Node inner = ParseOr(tokens);
					Expect(tokens, TokenType.CloseParen, "')'");
					return inner;
				case TokenType.Identifier:
					string name = (string)token.Value;
					// A name is a function call only when ( is the very next token; otherwise it
					// is a field reference.
					if (tokens.Lookahead(0).TokenType != TokenType.OpenParen)
						return new IdentifierNode(name, token.SourceIndex);
					tokens.Read();
					var arguments = new List<Node>();
					// An empty list, NAME(), is allowed. Each argument is a full expression, so
					// commas inside nested parentheses belong to the inner call.
					if (tokens.Lookahead(0).TokenType != TokenType.CloseParen)
					{
						arguments.Add(ParseOr(tokens));
						while (tokens.Lookahead(0).TokenType == TokenType.Comma)
						{
							tokens.Read();
							arguments.Add(ParseOr(tokens));
						}
					}
					Expect(tokens, TokenType.CloseParen, "')'");
					return new FunctionCallNode(name, arguments, token.SourceIndex);
				default:
					// Any other token here, such as ), a comma, a dot or the end, cannot start an
					// operand.
					throw new ParserException("Unexpected " + Describe(token) + ".", token.SourceIndex);
			}
		}

		private static void Expect(TokenStreamWithLookahead tokens, TokenType type, string what)
		{
			Token token = tokens.Read();
			if (token.TokenType != type)
				throw new ParserException($"Expected {what} but found {Describe(token)}.", token.SourceIndex);
		}

		/// <summary>
		/// Names appear in quotes and the end is named in words; other tokens show their type name.
		/// </summary>
		private static string Describe(Token token) => token.TokenType switch
		{
			TokenType.Eof => "end of formula",
			TokenType.Identifier => $"'{token.Value}'",
			_ => token.TokenType.ToString()
		};
	}

	/// <summary>
	/// Checks on names that formulas use.
	/// </summary>
	public static class Util
	{
		/// <summary>
		/// A name a formula can refer to: a letter or underscore first, then letters, digits and
		/// underscores, and not one of the words TRUE, FALSE and NULL.
		/// </summary>
		public static bool IsValidClsIdentifier(string identifier, out string error)
		{
			// The checks run in order and only the first failure is reported. The reserved-word
			// check ignores case, so True and null are refused too.
			error = null;
			if (string.IsNullOrEmpty(identifier))
				error = "The name is empty.";
			else if (!Zenrilin.Models.Utils.IsClsCompliantIdentifierChar(identifier[0], isFirst: true))
				error = $"The name \"{identifier}\" must start with a letter or an underscore.";
			else if (!identifier.Skip(1).All(c => Zenrilin.Models.Utils.IsClsCompliantIdentifierChar(c, isFirst: false)))
				error = $"The name \"{identifier}\" may hold only letters, digits and underscores.";
			else if (identifier.ToUpperInvariant() is "TRUE" or "FALSE" or "NULL")
				error = $"The name \"{identifier}\" is a reserved word.";
			// The answer and error always agree: true exactly when no message was set.
			return error == null;
		}
	}
}
