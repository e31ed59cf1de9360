using System;
using System.Globalization;
using System.Text;

namespace FormulaParser
{
	/// <summary>
	/// A token of a formula: its kind, its value (the number, text, truth value, comparison or
	/// name it stands for) and where it starts in the formula.
	/// </summary>
	internal class Token
	{
		public Token(TokenType tokenType, object value, int sourceIndex)
		{
			TokenType = tokenType;
			Value = value;
			SourceIndex = sourceIndex;
		}

		public TokenType TokenType { get; }
		public object Value { get; }
		public int SourceIndex { get; }
	}

	/// <summary>
	/// Turns formula text into tokens. Numbers: 12, 1.5; text: "a ""quoted"" word"; TRUE, FALSE,
	/// NULL; names of fields and functions; + - * / \ % &amp; for concatenation; = == &lt;&gt; != &lt; &gt;
	/// &lt;= &gt;= for comparisons; ! &amp;&amp; || for not, and, or; parentheses, comma and dot. After the
	/// end it answers Eof tokens.
	/// </summary>
	internal class Scanner
	{
		private readonly string source;
		private int index;

		public Scanner(string source)
		{
			this.source = source ?? string.Empty;
		}

		public Token NextToken()
		{
			while (index < source.Length && char.IsWhiteSpace(source[index]))
				index++;

			int start = index;
			if (index == source.Length)
				return new Token(TokenType.Eof, null, start);

			char c = source[index];
			if (char.IsDigit(c) || (c == '.' && index + 1 < source.Length && char.IsDigit(source[index + 1])))
				return ScanNumber(start);
			if (c == '"')
				return ScanString(start);
			if (Zenrilin.Models.Utils.IsClsCompliantIdentifierChar(c, isFirst: true))
				return ScanIdentifier(start);

			index++;
			switch (c)
			{
				case '+': return new Token(TokenType.Plus, null, start);
				case '-': return new Token(TokenType.Minus, null, start);
				case '*': return new Token(TokenType.Multiply, null, start);
				case '/': return new Token(TokenType.Divide, null, start);
				case '\\': return new Token(TokenType.IntegerDivide, null, start);
				case '%': return new Token(TokenType.Mod, null, start);
				case ',': return new Token(TokenType.Comma, null, start);
				case '.': return new Token(TokenType.Dot, null, start);
				case '(': return new Token(TokenType.OpenParen, null, start);
				case ')': return new Token(TokenType.CloseParen, null, start);
				case '&': return Next('&') ? new Token(TokenType.And, null, start) : new Token(TokenType.Concatenate, null, start);
				case '|':
					if (Next('|'))
						return new Token(TokenType.Or, null, start);
					break;
				case '!': return Next('=') ? Relational(RelationalOperator.NotEquals, start) : new Token(TokenType.Not, null, start);
				case '=':
					Next('=');
					return Relational(RelationalOperator.Equals, start);
				case '<':
					if (Next('>'))
						return Relational(RelationalOperator.NotEquals, start);
					return Next('=') ? Relational(RelationalOperator.LessThanEquals, start) : Relational(RelationalOperator.LessThan, start);
				case '>':
					return Next('=') ? Relational(RelationalOperator.GreaterThanEquals, start) : Relational(RelationalOperator.GreaterThan, start);
			}
			throw new ParserException($"Unexpected character '{c}'.", start);
		}

		private bool Next(char expected)
		{
			if (index < source.Length && source[index] == expected)
			{
				index++;
				return true;
			}
			return false;
		}

		private static Token Relational(RelationalOperator op, int start) => new Token(TokenType.RelationalOperator, op, start);

		private Token ScanNumber(int start)
		{
			while (index < source.Length && char.IsDigit(source[index]))
				index++;
			bool isDouble = false;
			if (index < source.Length && source[index] == '.')
			{
				isDouble = true;
				index++;
				while (index < source.Length && char.IsDigit(source[index]))
					index++;
			}
			string text = source.Substring(start, index - start);
			if (!isDouble && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int integer))
				return new Token(TokenType.Integer, integer, start);
			return new Token(TokenType.Double, double.Parse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture), start);
		}

		private Token ScanString(int start)
		{
			var text = new StringBuilder();
			index++;
			while (true)
			{
				if (index == source.Length)
					throw new ParserException("The text is not closed with a quote.", start);
				char c = source[index++];
				if (c == '"')
				{
					if (!Next('"'))
						return new Token(TokenType.String, text.ToString(), start);
				}
				text.Append(c);
			}
		}

		private Token ScanIdentifier(int start)
		{
			while (index < source.Length && Zenrilin.Models.Utils.IsClsCompliantIdentifierChar(source[index], isFirst: false))
				index++;
			string name = source.Substring(start, index - start);
			switch (name.ToUpperInvariant())
			{
				case "TRUE": return new Token(TokenType.Boolean, true, start);
				case "FALSE": return new Token(TokenType.Boolean, false, start);
				case "NULL": return new Token(TokenType.Null, null, start);
				default: return new Token(TokenType.Identifier, name, start);
			}
		}
	}

	/// <summary>
	/// A formula that cannot be read or does not type-check; SourceIndex is where in the formula,
	/// or -1 when the error has no position.
	/// </summary>
	public class ParserException : Exception
	{
		public ParserException(string message) : this(message, -1)
		{
		}

		public ParserException(string message, int sourceIndex) : base(message)
		{
			SourceIndex = sourceIndex;
		}

		public int SourceIndex { get; }
	}
}
