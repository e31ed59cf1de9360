/*
 * Wraps a scanner so callers can peek at upcoming tokens without consuming them; Read hands out
 * buffered tokens in order before scanning new ones.
 */
using System;
using System.Collections.Generic;

namespace FormulaParser
{
	/// <summary>
	/// Token stream with lookahead.
	/// </summary>
	internal class TokenStreamWithLookahead
	{
		private Scanner m_scanner;
		private List<Token> m_lookAheadBuffer = new List<Token>();

		internal TokenStreamWithLookahead(Scanner scanner)
		{
			m_scanner = scanner;
		}

		internal Token Read()
		{
			if (m_lookAheadBuffer.Count != 0)
			{
				var retval = m_lookAheadBuffer[0];
				m_lookAheadBuffer.RemoveAt(0);
				return retval;
			}
			else
				return m_scanner.NextToken();
		}

		internal Token Lookahead(int index)
		{
			// Index is zero-based, so Lookahead(0) is what the next Read returns; e.g. index 2
			// with one buffered token scans two more.
			while (index >= m_lookAheadBuffer.Count)
			{
				var nexttoken = m_scanner.NextToken();
				m_lookAheadBuffer.Add(nexttoken);
			}
			return m_lookAheadBuffer[index];
		}
	}
}
