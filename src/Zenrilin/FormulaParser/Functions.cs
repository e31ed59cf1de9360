using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using VB = Microsoft.VisualBasic;

namespace FormulaParser
{

	/// <summary>
	/// FunctionData instances can hold the argument verifier, inliner and
	/// return type inferer for a function. If none of the above is supplied,
	/// it means the function doesn't support automatic ast validation,
	/// inlining or return type inference at compile time.
	/// </summary>
	public class FunctionData
	{
		/// <summary>
		/// Gets or sets the validator that will be run on the function's parameters.
		/// This is used to verify that the function call has the correct number
		/// of parameters and that the values or types of the parameters are valid.
		/// This is not strictly neccessary in order to have a valid AST. This
		/// process is simply a way to let the formula parser check for errors
		/// before execution. If a verifier is not specified for a function, no
		/// validation will occur.
		/// </summary>
		public ArgumentVerifier ArgumentVerifier { get; set; }

		/// <summary>
		/// Gets or sets the inliner that gets the JavaScript to be executed on
		/// the client side. 
		/// </summary>
		public Inliner Inliner { get; set; }

		/// <summary>
		/// Gets or sets the Inference delegate that infers the return type of a function
		/// at compile time.
		/// </summary>
		public ReturnTypeInferer ReturnTypeInferer { get; set; }
	}

	/// <summary>
	/// Library functions used by spreadsheet formulas. The functions are
	/// exposed to the formula parser as public static methods whose names
	/// are all uppercase. To add functions, just add public static methods
	/// to this class.
	/// </summary>
	[System.Reflection.Obfuscation(Exclude=true, ApplyToMembers=true)]
	public class Functions
	{
		#region Function Dictionary

		/// <summary>
		/// The function dictionary stores the FunctionData (argument verifiers,
		/// type inferers and in-liners) for functions. The key must be the
		/// function name in uppercase.
		/// </summary>
		private static Dictionary<string, FunctionData> functionDataDict = new Dictionary<string, FunctionData>()
		{
			// Date functions
			{ "DATEADD",			new FunctionData()	{ ArgumentVerifier = DateAddArgumentVerifier } },
			{ "DATEDIF",			new FunctionData() { ArgumentVerifier = DateDifArgumentVerifier } },

			{ "IF",					new FunctionData() { Inliner = IF_inliner, ReturnTypeInferer = IF_returnTypeInferer } },
			{ "NOT",				new FunctionData() { Inliner = NOT_inliner } },
			{ "AND",				new FunctionData() { Inliner = AND_inliner } },
			{ "OR",					new FunctionData() { Inliner = OR_inliner } },
		};


		/// <summary>
		/// Verifies the specified functions arguments by looking up the function in
		/// the function dictionary and then invoking the argument verifier
		/// delegate.
		/// </summary>
		/// <param name="functionName">The name of the function.</param>
		/// <param name="args">The function arguments.</param>
		public static void VerifyArguments(string functionName,	List<Node> args)
		{
			// Dictionary keys are uppercase, so the name is normalised before lookup. A function
			// with no entry, or no verifier, is accepted unchecked.
			functionName = functionName.ToUpperInvariant();
			if (functionDataDict.ContainsKey(functionName))
			{
				FunctionData formulaFunc = functionDataDict[functionName];
				if (formulaFunc.ArgumentVerifier != null)
					formulaFunc.ArgumentVerifier(args);
			}
		}

		/// <summary>
		/// Infers the function return type.
		/// </summary>
		/// <param name="resolver">The resolver object to be used to resolve field types.</param>
		/// <param name="functionName">Name of the function.</param>
		/// <param name="args">The function arguments.</param>
		/// <param name="type">The type.</param>
		/// <returns><em>true</em> if this function has a ReturnTypeInferer, <em>false</em> otherwise.</returns>
		public static bool TryInferReturnType(IResolver resolver, string functionName, List<Node> args, out Type type)
		{
			// A true result means the inferer ran. False leaves type null, and the caller has to
			// get the type another way.
			functionName = functionName.ToUpperInvariant();
			if (functionDataDict.ContainsKey(functionName))
			{
				FunctionData formulaFunc = functionDataDict[functionName];
				if (formulaFunc.ReturnTypeInferer != null)
				{
					type = formulaFunc.ReturnTypeInferer(resolver, args);
					return true;
				}
			}

			type = null;
			return false;
		}

		/// <summary>
		/// Inlines the function by invoking the Inliner delegate.
		/// </summary>
		/// <param name="functionName">Name of the function.</param>
		/// <param name="args">The arguments.</param>
		/// <returns>JavaScript that represents this function with the supplied arguments, or <em>null</em> if the funciton
		/// is not supported for inlining.</returns>
		public static string InlineFunction(string functionName, List<Node> args, IResolver resolver)
		{
			// Null tells the caller that this function has no client-side form.
			string retval = null;
			functionName = functionName.ToUpperInvariant();
			if (functionDataDict.ContainsKey(functionName))
			{
				FunctionData formulaFunc = functionDataDict[functionName];
				if (formulaFunc.Inliner != null)
					retval = formulaFunc.Inliner(args, resolver);
			}
		
			return retval;
		}


		#endregion


		#region IF Functions

		/// <summary>
		/// Chooses value A or B based on condition C. Returns value A if the
		/// condition evaluates to <em>true</em>, <em>B</em> otherwise.
		/// This function makes it possible to combine multiple formulas to achieve advanced calculations.
		/// </summary>
		/// <param name="condition">An expression that evaluates to <em>true</em> or <em>false</em>.</param>
		/// <param name="a">The value that should be given back if the condition evaluates to <em>true</em>.</param>
		/// <param name="b">The value that should be given back if the condition evaluates to <em>false</em>.</param>
		/// <returns>Value a or value b</returns>
		public static object IF(bool condition, object a, object b)
		{
			// As a method call, both a and b are already evaluated before IF runs; only the choice
			// happens here. The JavaScript form evaluates only the chosen branch.
			return (condition) ? a : b;
		}

		/// <summary>
		/// Inlines the IF statement as a JavaScript condition; e.g. x ? y : z
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <param name="resolver">The resolver.</param>
		/// <returns>JavaScript that represents this function with the supplied arguments.</returns>
		public static string IF_inliner(List<Node> args, IResolver resolver)
		{
			// Each operand is wrapped in parentheses so operators inside an argument cannot
			// regroup with the ternary. Exactly three arguments are required; fewer throws
			// ArgumentOutOfRangeException.
			return String.Format("({0}) ? ({1}) : ({2})",
				args[0].ToJavaScript(resolver),
				args[1].ToJavaScript(resolver),
				args[2].ToJavaScript(resolver)
			);
		}

		/// <summary>
		/// Infers the return type of the IF function by analyzing
		/// both the second and the third argument. If they return the
		/// same type, we infer that this function returns that type.
		/// If they do not, we default to the Object return type.
		/// </summary>
		/// <param name="resolver">The resolver object to be used to resolve field types.</param>
		/// <param name="args">The function arguments.</param>
		/// <returns>The inferred return type.</returns>
		public static Type IF_returnTypeInferer(IResolver resolver, List<Node> args)
		{
			Type leftReturnType = args[1].GetResultType(resolver);
			Type rightReturnType = args[2].GetResultType(resolver);
			// The types must match exactly: an int branch and a double branch give object, not
			// double.
			return (leftReturnType == rightReturnType) ? 
				leftReturnType : typeof(object);
		}
		#endregion


		#region Logical Functions

		/// <summary>
		/// ISBLANK returns TRUE if the value is blank and FALSE
		/// otherwise. A value is blank if it is null or an empty string.
		/// </summary>
		/// <param name="a">The value to check if is blank.</param>
		/// <returns>
		///   <em>true</em> if value is null or empty.
		/// </returns>
		public static bool ISBLANK(object a)
		{
			// Only null and "" count as blank. A string of spaces is not blank, and neither are 0
			// and false.
			return (a == null || (a is string && string.IsNullOrEmpty((string)a)));
		}

		#region NOT functions

		/// <summary>
		/// Computes the logical NOT of expression b.
		/// Use this function to reverse the value of its argument.
		/// This function is a find way to make sure a Boolean field, formula or 
		/// function does not return a specific attribute's value.
		/// </summary>
		/// <param name="b">A property that returns a Boolean result.</param>
		/// <returns><em>true</em> if expression <paramref name="b"/> is false, otherwise <em>false</em>.</returns>
		public static bool NOT(bool b)
		{
			return !b;
		}

		/// <summary>
		/// Inliner delegate for the NOT function, that inlines a JavaScript negation expression.
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <param name="resolver">The resolver.</param>
		/// <returns>JavaScript that represents this function with the supplied arguments.</returns>
		public static string NOT_inliner(List<Node> args, IResolver resolver)
		{
			// The parentheses keep "!" applied to the whole operand, e.g. a || b becomes !(a ||
			// b).
			return String.Format("!({0})",
				args[0].ToJavaScript(resolver));
		}
		#endregion

		#region AND functions

		/// <summary>
		/// Returns the logical AND of two expressions. Use the AND function to verify an
		/// expression or field is TRUE while another expression or field is also TRUE. 
		/// This allows users to create more complex formulas and functions.
		/// </summary>
		/// <param name="a">Left operand.</param>
		/// <param name="b">Right operand.</param>
		/// <returns>Result of a AND (bit-wise) b</returns>
		public static bool AND(bool a, bool b)
		{
			// Both arguments were evaluated before the call, so & and && give the same result
			// here. The inliner's && short-circuits in the browser.
			return (a & b);
		}

		/// <summary>
		/// Inliner delegate for the AND function, that inlines a JavaScript AND (&amp;&amp;) expression.
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <param name="resolver">The resolver.</param>
		/// <returns>JavaScript that represents this function with the supplied arguments.</returns>
		public static string AND_inliner(List<Node> args, IResolver resolver)
		{
			return String.Format("({0}) && ({1})",
				args[0].ToJavaScript(resolver),
				args[1].ToJavaScript(resolver));
		}
		#endregion

		#region OR functions

		/// <summary>
		/// Returns the logical OR of two expressions. Use the OR function to verify at least
		/// one expression or field is TRUE. 
		/// This allows users to create more complex formulas and functions.
		/// </summary>
		/// <param name="a">Left operand.</param>
		/// <param name="b">Right operand.</param>
		/// <returns>Result of a OR (bit-wise) b</returns>
		public static bool OR(bool a, bool b)
		{
			return (a | b);
		}

		/// <summary>
		/// Inliner delegate for the OR function, that inlines a JavaScript OR (||) expression.
		/// </summary>
		/// <param name="args">The arguments.</param>
		/// <param name="resolver">The resolver.</param>
		/// <returns>JavaScript that represents this function with the supplied arguments.</returns>
		public static string OR_inliner(List<Node> args, IResolver resolver)
		{
			return String.Format("({0}) || ({1})",
				args[0].ToJavaScript(resolver),
				args[1].ToJavaScript(resolver));
		}
		#endregion

		#region XOR functions

		/// <summary>
		/// Returns the exclusive OR of two expressions. Use the XOR function to verify
		/// one expression or field is TRUE, exclusively. In other words, only one expression or field must 
		/// be TRUE and one expression must be FALSE. If both expressions are TRUE, 
		/// the XOR function will return FALSE. The XOR function is most useful in 
		/// conjunction with other formulas or functions.
		/// </summary>
		/// <param name="a">Left operand.</param>
		/// <param name="b">Right operand.</param>
		/// <returns>Result of a XOR (bit-wise) b</returns>
		public static bool XOR(bool a, bool b)
		{
			// Equivalent to a != b.
			return (a | b) && ! (a & b);
		}
		#endregion
		#endregion


		#region Text Functions

		/// <summary>
		/// LEN returns the character count in a text field. A space character counts as a character.
		/// Use this function to limit or match the characters in a text field. 
		/// </summary>
		/// <param name="str">The string.</param>
		/// <returns>The length of the string.</returns>
		public static int LEN(string str)
		{
			// Null is handled here so a missing value counts as zero characters.
			if (str == null) return 0;
			return VB.Strings.Len(str);
		}

		/// <summary>
		/// Returns TRUE if two strings are equal.
		/// This function is case-insensitive. Use this function when you want to compare
		/// two values and you want the calculation to complete only if the values match.
		/// </summary>
		/// <param name="string1">The first string.</param>
		/// <param name="string2">The second string.</param>
		/// <returns><em>true</em> if the two strings match (case insensitive), otherwise <em>false</em>.</returns>
		public static bool EXACT(string string1, string string2)
		{
			// CompareMethod.Text makes the comparison case-insensitive, so EXACT("Abc", "aBC") is
			// true.
			return (VB.Strings.StrComp(string1, string2, VB.CompareMethod.Text) == 0);
		}

		/// <summary>
		/// Replaces any number of occurrences of a specified piece of text in a formula with 
		/// another piece of text. This function is case-insensitive and does not support regular expressions.
		/// This function is useful when the number of characters in a block of text vary,
		/// but you need to ensure the same output, character for character.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="oldText">The old text.</param>
		/// <param name="newText">The new text.</param>
		/// <returns>The new string where all occurrences of the supplied text has been replaced.</returns>
		public static string SUBSTITUTE(string text, string oldText, string newText )
		{
			// Start 1 and count -1 replace every occurrence from the beginning. CompareMethod.Text
			// matches regardless of case, so SUBSTITUTE("aAa", "a", "b") gives "bbb".
			return VB.Strings.Replace(text, oldText, newText, 1, -1, VB.CompareMethod.Text);
		}

		/// <summary>
		/// Removes a specified number of characters from a string and replaces the removed 
		/// characters with another piece of text. If the <paramref name="originalText"/> 
		/// is <em>null</em> or if <paramref name="newText"/> is <em>null</em>, 
		/// <paramref name="originalText"/> is returned.
		/// </summary>
		/// <param name="originalText">Text to operate on.</param>
		/// <param name="start">The position within <paramref name="originalText"/> where
		/// replacement is to begin. This is a one-based index number.
		/// </param>
		/// <param name="length">The number of characters to replace.</param>
		/// <param name="newText">The text that replaces the specified characters.</param>
		/// <returns>A string; the result of replacing the specified
		/// characters in <paramref name="originalText"/> with <paramref name="newText"/>.
		/// </returns>
		public static string REPLACE(string originalText, int start, int length,
			string newText)
		{
			// A start below 1, a negative length or a null text returns the original unchanged
			// instead of throwing.
			if (start < 1 || length < 0 || originalText == null || newText == null)
			{
				return originalText;
			}

			// Convert to zero-based index for following operations
			int iStart = start - 1;

			// A start past the end appends: REPLACE("abc", 5, 1, "Z") gives "abcZ".
			if (iStart >= originalText.Length)
			{
				return originalText + newText;
			}

			string headText = originalText.Substring(0, iStart);

			// A span running past the end simply drops the tail. REPLACE("abcdef", 2, 3, "XY")
			// takes head "a" and tail "ef" and gives "aXYef"; length 0 inserts, so REPLACE("abc",
			// 2, 0, "Z") gives "aZbc".
			string tailText = ((iStart + length) >= originalText.Length) ?
				string.Empty : originalText.Substring(iStart + length);

			return (string.Concat(headText, newText, tailText));
		}

		/// <summary>
		/// Returns the starting position of one character or text string within another text 
		/// string. This function is Case-insensitive and does not support regular expressions.
		/// If the text string is not found, the function returns 0.
		/// </summary>
		/// <param name="findText">The text you want to find in within text.</param>
		/// <param name="withinText">A text source you want to find the String findText in.</param>
		/// <returns>An integer representing the starting position of the searched text (>0), 
		/// or 0 if the text is not found.</returns>
		public static int SEARCH(string findText, string withinText)
		{
			int start = 1;
			// The result is one-based, with 0 meaning not found. IndexOf throws if withinText or
			// findText is null. An empty findText is found at position 1.
			int index = withinText.IndexOf(findText, start-1, StringComparison.OrdinalIgnoreCase);
			if (index < 0)
				return 0;
			else
				return index + 1;
		}

		/// <summary>
		/// Returns the starting position of one character or text string within another text 
		/// string. This function is Case-sensitive and does not support regular expressions.
		/// If the text string is not found, the function returns 0.
		/// </summary>
		/// <param name="findText">The text you want to find in within text.</param>
		/// <param name="withinText">A text source you want to find the String findText in.</param>
		/// <returns>An integer representing the starting position of the searched text (>0), 
		/// or 0 if the text is not found.</returns>
		public static int FIND(string findText, string withinText)
		{
			int start = 1;
			// Same as SEARCH but ordinal and case-sensitive, so FIND("b", "ABC") returns 0.
			int index = withinText.IndexOf(findText, start-1, StringComparison.Ordinal);
			if (index < 0)
				return 0;
			else
				return index + 1;
		}

		/// <summary>
		/// Returns the number of characters from a text field, starting to the left of a 
		/// specified position. The specified position is based on the number of characters you want. 
		/// Use this function when you want to specify the beginning of the count.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <param name="Length">The length of the string to return.</param>
		/// <returns>The Length leftmost characters of the supplied string.</returns>
		public static string LEFT(string str, int Length)
		{
			// VB Left returns the whole string when Length exceeds it, and throws
			// ArgumentException on a negative Length.
			return VB.Strings.Left(str, Length);
		}

		/// <summary>
		/// Returns the number of characters from a text field, starting to the right of a 
		/// specified position. The specified position is based on the number of characters you want. 
		/// Use this function when you want to specify the beginning of the count.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <param name="Length">The length of the string to return.</param>
		/// <returns>The Length rightmost characters of the supplied string.</returns>
		public static string RIGHT(string str, int Length)
		{
			// Same length rules as LEFT, counted from the end of the string.
			return VB.Strings.Right(str, Length);
		}

		/// <summary>
		/// Returns the specified number of characters from a text field, starting at a specified location.
		/// Begin counting characters from the leftmost position.
		/// </summary>
		/// <param name="str">The string.</param>
		/// <param name="Start">The start index.</param>
		/// <param name="Length">Lenth of the string to return.</param>
		/// <returns>The string starting at position Start and going length Length.</returns>
		public static string MID(string str, int Start, int Length)
		{
			// Start is one-based; VB Mid throws ArgumentException when Start is below 1 or Length
			// is negative.
			return VB.Strings.Mid(str, Start, Length);
		}

		/// <summary>
		/// Removes spaces from a text field with the exception of single spaces between words.
		/// </summary>
		/// <param name="str">The input string.</param>
		/// <returns>The TRIM:ed string.</returns>
		public static string TRIM(string str)
		{
			// Any run of whitespace, including tabs and line breaks, becomes one space before
			// trimming: "  a \t b " gives "a b". A null input throws ArgumentNullException.
			return Regex.Replace(str, @"\s+", " ").Trim();
		}

		/// <summary>
		/// Converts an alphabetic field to lowercase letters.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Value in all lower case.</returns>
		public static string LOWER(string value)
		{
			return VB.Strings.LCase(value);
		}

		/// <summary>
		/// Converts an alphabetic field to uppercase letters.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>Value in all upper case.</returns>
		public static string UPPER(string value)
		{
			return VB.Strings.UCase(value);
		}

		/// <summary>
		/// Capitalizes the first letter of each word in a text field, using the
		/// title casing rules of the current culture.
		/// </summary>
		/// <param name="s">The input string.</param>
		/// <returns>The input string s in title case.</returns>
		public static string PROPER(string s)
		{
			// ToTitleCase leaves words that are entirely uppercase unchanged, so "HELLO world"
			// gives "HELLO World". A null input throws ArgumentNullException.
			return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s);
		}
		#endregion


		#region Date Functions

		/// <summary>
		/// Adds a specified amount of time based on the given increment (days, 
		/// months, or years) to the value of a date/time field. If subtraction is 
		/// necessary, this function supports negative numbers.
		/// </summary>
		/// <param name="date">The date.</param>
		/// <param name="number">The number of days, months or years to increment.</param>
		/// <param name="unit">The unit of increment. Legal values are "D", "M" and "Y", standing for day,
		/// month and year respectively (case-sensitive).</param>
		/// <returns>The incremented date.</returns>
		public static DateTime DATEADD(DateTime date, int number, string unit)
		{
			VB.DateInterval interval;
			// Units are case-sensitive, so "d" falls to default and throws. For months and years
			// DateAdd clamps the day: one month after the 31st lands on the 30th when the next
			// month has 30 days.
			switch (unit)
			{
				case "Y": interval = VB.DateInterval.Year; break;
				case "M": interval = VB.DateInterval.Month; break;
				case "D": interval = VB.DateInterval.Day; break;
				default: throw new ArgumentException("Third argument must be Y, M or D.");
			}
			return VB.DateAndTime.DateAdd(interval, number, date);
		}

		/// <summary>
		/// Argument verifier for the DATEADD function. Makes sure that the third
		/// argument, which should always be "D", "M" or "Y", is not anything else.
		/// </summary>
		/// <param name="args">The function arguments.</param>
		public static void DateAddArgumentVerifier(List<Node> args)
		{
			// Runs before execution so a bad unit is reported as a ParserException. Only a
			// constant third argument passes, so a unit taken from a field or expression is
			// rejected even if its value would work at run time. args must hold at least three
			// nodes.
			string exceptionText = "DATEADD: third argument must be \"Y\", \"M\" or \"D\"";

			if (!(args[2] is ConstantNode))
				throw new ParserException(exceptionText);

			// A constant that is not a string becomes null here and fails the check below.
			string unit = ((ConstantNode)args[2]).GetValue().Value as string;

			if (unit != "Y" && unit != "M" && unit != "D")
				throw new ParserException(exceptionText);
		}

		/// <summary>
		/// DATEDIF subtracts one date/time from another by the interval (days, 
		/// months, or years) specified and returns the result.
		/// </summary>
		/// <param name="startDate">Start date.</param>
		/// <param name="endDate">End date.</param>
		/// <param name="unit">The unit of increment. Legal values are "D", "M" and "Y", standing for day,
		/// month and year respectively (case-sensitive).</param>
		/// <returns>Difference in specified unit (number of whole days, months or years since interval start).</returns>
		public static int DATEDIF(DateTime startDate, DateTime endDate, string unit)
		{
			VB.DateInterval interval;
			// DateDiff counts calendar boundaries crossed, not completed periods. From the last
			// day of one year to the first day of the next, "Y" gives 1 and "M" gives 1. The
			// result is negative when endDate is before startDate.
			switch (unit)
			{
				case "Y": interval = VB.DateInterval.Year; break;
				case "M": interval = VB.DateInterval.Month; break;
				case "D": interval = VB.DateInterval.Day; break;
				default: throw new ArgumentException("Third argument must be Y, M or D.");
			}
			// DateDiff returns long; the cast to int fits the signature. The week settings have no
			// effect for the Y, M and D intervals.
			return (int)VB.DateAndTime.DateDiff(interval, startDate, endDate, 
				VB.FirstDayOfWeek.Sunday, VB.FirstWeekOfYear.Jan1);
		}

		/// <summary>
		/// Argument verifier for the DATEDIF function. Makes sure that the third
		/// argument, which should always be "D", "M" or "Y", is not anything else.
		/// </summary>
		/// <param name="args">The function arguments.</param>
		public static void DateDifArgumentVerifier(List<Node> args)
		{
			// Accepts the same units as the switch in DATEDIF; keep the two lists in step.
			string exceptionText = "DATEDIF: third argument must be \"Y\", \"M\" or \"D\"";

			if (!(args[2] is ConstantNode))
				throw new ParserException(exceptionText);

			string unit = ((ConstantNode)args[2]).GetValue().Value as string;

			if (unit != "Y" && unit != "M" && unit != "D")
				throw new ParserException(exceptionText);
		}

		/// <summary>
		/// Creates the specified date.
		/// </summary>
		/// <param name="year">Year.</param>
		/// <param name="month">Month (1-12).</param>
		/// <param name="day">Day.</param>
		/// <returns>The date corresponding to the supplied values.</returns>
		public static DateTime DATE(int year, int month, int day)
		{
			// DateSerial rolls out-of-range parts over instead of throwing. DATE(y, 13, 1) is
			// January of year y+1, and day 0 is the last day of the previous month.
			return VB.DateAndTime.DateSerial(year, month, day);
		}

		/// <summary>
		/// Returns the year portion of the specified date/time field.
		/// </summary>
		/// <param name="DateValue">The date.</param>
		/// <returns>The year portion of the date.</returns>
		public static int YEAR(DateTime DateValue)
		{
			return VB.DateAndTime.Year(DateValue);
		}

		/// <summary>
		/// Returns the month portion of the specified date/time field.
		/// </summary>
		/// <param name="dateValue">The date.</param>
		/// <returns>The month portion of the date.</returns>
		public static int MONTH(DateTime dateValue)
		{
			return VB.DateAndTime.Month(dateValue);
		}

		/// <summary>
		/// Returns the name of the month of a date/time field. When the abbreviate argument is
		/// set to <em>true</em>, the function returns the first three letters of the month.
		/// For example, January would return "Jan."
		/// </summary>
		/// <param name="date">The date.</param>
		/// <param name="abbreviate"><em>true</em> to return abbreviated month name, <em>false</em> otherwise.</param>
		/// <returns>The name of the month, based on the month portion of the supplied date.</returns>
		public static string MONTHNAME(DateTime date, bool abbreviate)
		{
			// The month name comes from the current culture.
			return VB.DateAndTime.MonthName(MONTH(date), abbreviate);
		}

		/// <summary>
		/// Day
		/// Returns the day of the month portion of the specified date/time field. The integer
		/// returned represents the day.
		/// </summary>
		/// <param name="DateValue">The date.</param>
		/// <returns>The day portion of the date.</returns>
		public static int DAY(DateTime DateValue)
		{
			return VB.DateAndTime.Day(DateValue);
		}

		/// <summary>
		/// Returns the hour part of a date/time field.
		/// </summary>
		/// <param name="TimeValue">The date/time value.</param>
		/// <returns>The hour part of the date/time value (from 0 to 23).</returns>
		public static int HOUR(DateTime TimeValue)
		{
			return VB.DateAndTime.Hour(TimeValue);
		}
		
		/// <summary>
		/// Returns the minute part of a date/time field.
		/// </summary>
		/// <param name="TimeValue">The date/time value.</param>
		/// <returns>The minute part of the date/time value (from 0 to 59).</returns>
		public static int MINUTE(DateTime TimeValue)
		{
			return VB.DateAndTime.Minute(TimeValue);
		}

		/// <summary>
		/// Returns the seconds part of a date/time field.
		/// </summary>
		/// <param name="TimeValue">The date/time value.</param>
		/// <returns>The seconds part of the date/time value (from 0 to 59).</returns>
		public static int SECOND(DateTime TimeValue)
		{
			return VB.DateAndTime.Second(TimeValue);
		}

		/// <summary>
		/// Returns an integer representing the day of the week of a specified date.
		/// </summary>
		/// <param name="DateValue">The date.</param>
		/// <returns>An integer representing the day of the week (from 1 to 7 incusive)</returns>
		public static int WEEKDAY(DateTime DateValue)
		{
			// With Sunday as the first day, Sunday is 1 and Saturday is 7.
			return VB.DateAndTime.Weekday(DateValue, VB.FirstDayOfWeek.Sunday);
		}

		/// <summary>
		/// Returns the weekday name of a specified date.
		/// </summary>
		/// <param name="date">The date.</param>
		/// <param name="abbreviate"><em>true</em> if abbreviated name should be returned, <em>false</em> otherwise.</param>
		/// <returns>The weekday name of the supplied date.</returns>
		public static string WEEKDAYNAME(DateTime date, bool abbreviate)
		{
			// Uses the same FirstDayOfWeek as WEEKDAY so the number maps back to the same day;
			// change both together.
			return VB.DateAndTime.WeekdayName(WEEKDAY(date), abbreviate,
				VB.FirstDayOfWeek.Sunday);
		}

		/// <summary>
		/// Extracts the date portion (the time portion will be 00:00:00) from a date/time value.
		/// </summary>
		/// <param name="date">The date.</param>
		/// <returns>Equal to the input date but with time portion set to 00:00:00.</returns>
		public static DateTime EXTRACTDATE(DateTime date)
		{
			// Keeps the DateTimeKind of the input.
			return date.Date;
		}

		/// <summary>
		/// Same as VB.DateAndTime.Today
		/// </summary>
		/// <returns>The current date.</returns>
		public static DateTime TODAY()
		{
			// Uses the server's local clock.
			return VB.DateAndTime.Today;
		}

		/// <summary>
		/// Same as VB.DateAndTime.Now
		/// </summary>
		/// <returns>The current date and time.</returns>
		public static DateTime NOW()
		{
			return VB.DateAndTime.Now;
		}
		#endregion


		#region Conversion Functions

		/// <summary>
		/// VALUE returns the numeric part of a string as a number.
		/// </summary>
		/// <param name="InputStr">The input string.</param>
		/// <returns>The numeric part of the input string <paramref name="InputStr"/>.</returns>
		public static double VALUE(string InputStr)
		{
			// Val reads the leading numeric part and stops at the first character it cannot use,
			// always with '.' as the decimal separator: "12.5abc" gives 12.5 and "abc" gives 0.
			return VB.Conversion.Val(InputStr);
		}

		/// <summary>
		/// Converts the specified object to its string equivalent.
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <returns>The object as a string.</returns>
		public static string VALUETOTEXT(object obj)
		{
			// Null gives an empty string. Numbers and dates are formatted with the current
			// culture.
			return Convert.ToString(obj);
		}

		/// <summary>
		/// Converts the specified object to its DateTime equivalent.
		/// </summary>
		/// <param name="obj">The object.</param>
		/// <returns>The object as a DateTime.</returns>
		public static DateTime DATEVALUE(object obj)
		{
			// Null gives DateTime.MinValue. Strings are parsed with the current culture and throw
			// FormatException if they cannot be read.
			return Convert.ToDateTime(obj);
		}


		#endregion


		#region Math Functions

		/// <summary>
		/// MOD returns the remainder of a that is divided by b.
		/// </summary>
		/// <param name="a">The left operand of the modulo operator.</param>
		/// <param name="b">The right operand of the modulo operator.</param>
		/// <returns>The result of the modulo operation.</returns>
		public static double MOD(int a, int b)
		{
			// The integer remainder takes the sign of a: MOD(-7, 3) is -1 and MOD(7, -3) is 1. b =
			// 0 throws DivideByZeroException. The int result is widened to double.
			return a % b;
		}

		/// <summary>
		/// ABS returns the absolute value of a number. The absolute value of a number is the
		/// number without its sign.
		/// </summary>
		/// <param name="val">The value.</param>
		/// <returns>The absolute value of the supplied value.</returns>
		public static double ABS(double val)
		{
			return Math.Abs(val);
		}


		/// <summary>
		/// ABS returns the absolute value of a number. 
		/// </summary>
		/// <param name="val">The value.</param>
		/// <returns>The absolute value of the supplied value.</returns>
		public static int ABS(int val)
		{
			// Math.Abs(int.MinValue) throws OverflowException because the positive value does not
			// fit in an int.
			return Math.Abs(val);
		}

		/// <summary>
		/// INT rounds a number down to the nearest integer, toward negative infinity.
		/// To round a number to the nearest integer, use the ROUND function.
		/// </summary>
		/// <param name="d">Number to round.</param>
		/// <returns>The number rounded down to nearest integer.</returns>
		public static int INT(double d)
		{
			// Floors toward negative infinity before the int conversion: INT(-2.5) is -3, while
			// TRUNC(-2.5) is -2.
			return (int)Math.Floor(d);
		}

		/// <summary>
		/// Returns the smallest integer that is greater than or equal to the specified double precision floating point number.
		/// </summary>
		/// <param name="d">The number.</param>
		/// <returns>The smallest integer greater than or equal to <paramref name="d"/></returns>
		public static double CEILING(double d)
		{
			return Math.Ceiling(d);
		}

		/// <summary>
		/// Returns the largest integer that is less than or equal to the specified double precision floating point number.
		/// </summary>
		/// <param name="d">The number.</param>
		/// <returns>The largest integer that is lesser than or equal to <paramref name="d"/></returns>
		public static double FLOOR(double d)
		{
			return Math.Floor(d);
		}

		/// <summary>
		/// MAX returns the larger of two numbers.
		/// </summary>
		/// <param name="a">One value.</param>
		/// <param name="b">Another value.</param>
		/// <returns>The largest of the two supplied values.</returns>
		public static double MAX(double a, double b)
		{
			// If either argument is NaN, the result is NaN.
			return Math.Max(a, b);
		}

		/// <summary>
		/// MAX returns the larger of two numbers.
		/// </summary>
		/// <param name="a">One value.</param>
		/// <param name="b">Another value.</param>
		/// <returns>The largest of the two supplied values.</returns>
		public static int MAX(int a, int b)
		{
			return Math.Max(a, b);
		}

		/// <summary>
		/// MIN returns the smaller of two numbers.
		/// </summary>
		/// <param name="a">One value.</param>
		/// <param name="b">Another value.</param>
		/// <returns>The smallest of the two supplied values.</returns>
		public static double MIN(double a, double b)
		{
			return Math.Min(a, b);
		}

		/// <summary>
		/// MIN returns the smaller of two numbers.
		/// </summary>
		/// <param name="a">One value.</param>
		/// <param name="b">Another value.</param>
		/// <returns>The smallest of the two supplied values.</returns>
		public static int MIN(int a, int b)
		{
			return Math.Min(a, b);
		}

		/// <summary>
		/// POWER returns the value of x to the power of y, the equivalent of the 
		/// Math.Pow function in C#.
		/// </summary>
		/// <param name="x">The base x.</param>
		/// <param name="y">The exponent.</param>
		/// <returns>x raised to the power y.</returns>
		public static double POWER(double x, double y)
		{
			return Math.Pow(x, y);
		}

		/// <summary>
		/// ROUND rounds a double-type value or expression to a specified number of decimal
		/// places.
		/// </summary>
		/// <param name="value">The value to round.</param>
		/// <param name="digits">Number of digits after the decimal point.</param>
		/// <returns>Value rounded to the specified number of decimals.</returns>
		public static double ROUND(double value, int digits)
		{
			// Math.Round uses banker's rounding by default: ROUND(2.5, 0) is 2 and ROUND(3.5, 0)
			// is 4. A digits value outside 0 to 15 throws ArgumentOutOfRangeException.
			return Math.Round(value, digits);
		}

		/// <summary>
		/// SIGN returns the sign of a numeric field as zero (0), negative one (-1), or 
		/// positive one (1), depending on whether the numeric field's value is positive, 
		/// negative, or zero (SIGN (0)).
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>-1, 0 or 1 depending on the sign of the value.</returns>
		public static int SIGN(double value)
		{
			// Math.Sign throws ArithmeticException for NaN.
			return Math.Sign(value);
		}

		/// <summary>
		/// SIGN returns the sign of a numeric field as zero (0), negative one (-1), or 
		/// positive one (1), depending on whether the numeric field's value is positive, 
		/// negative, or zero (SIGN (0)).
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>-1, 0 or 1 depending on the sign of the value.</returns>
		public static int SIGN(int value)
		{
			return Math.Sign(value);
		}


		/// <summary>
		/// The square root.
		/// </summary>
		/// <param name="d">The argument.</param>
		/// <returns>The square root of the supplied argument.</returns>
		public static double SQRT(double d)
		{
			// A negative input gives NaN, not an exception.
			return Math.Sqrt(d);
		}

		/// <summary>
		/// TRUNC removes the fractional part of a number and returns the truncated integer.
		/// To round a number to the nearest integer disregarding the sign, use the ROUND function.
		/// </summary>
		/// <param name="d">Number to truncate.</param>
		/// <returns>The number truncated (integer part only).</returns>
		public static double TRUNC(double d)
		{
			return Math.Truncate(d);
		}

		#region Logarithms

		/// <summary>
		/// Returns the natural (base e) logarithm of a specified number.
		/// </summary>
		/// <param name="d">A number.</param>
		/// <returns>The narutal logarithm of the supplied number.</returns>
		public static double LOG(double d)
		{
			// LOG(0) gives negative infinity and a negative input gives NaN; neither throws.
			return Math.Log(d);
		}

		/// <summary>
		/// Returns the base 10 logarithm of a specified number.
		/// </summary>
		/// <param name="d">The number. Must be in the interval [0, Double.Infinity].</param>
		/// <returns>
		/// Base-10 logarithm of d.
		/// </returns>
		public static double LOG10(double d)
		{
			// Same edge results as LOG: 0 gives negative infinity and a negative input gives NaN.
			return Math.Log10(d);
		}

		#endregion

		#region Trigonometric

		/// <summary>
		/// Returns the sine of the specified angle.
		/// </summary>
		/// <param name="a">An angle, measured in radians.</param>
		/// <returns>The sine of a.</returns>
		public static double SIN(double a)
		{
			return Math.Sin(a);
		}

		/// <summary>
		/// Returns the cosine of the specified angle.
		/// </summary>
		/// <param name="a">An angle, measured in radians.</param>
		/// <returns>The cosine of a.</returns>
		public static double COS(double a)
		{
			return Math.Cos(a);
		}

		/// <summary>
		/// Returns the tangent of the specified angle.
		/// </summary>
		/// <param name="a">An angle, measured in radians.</param>
		/// <returns>The tangent of a.</returns>
		public static double TAN(double a)
		{
			return Math.Tan(a);
		}

		/// <summary>
		/// Returns the angle whose sine is the specified value.
		/// </summary>
		/// <param name="a">The sine. Must be in the interval [-1, 1].</param>
		/// <returns>Angle whose sine equals a, in radians in the interval [-pi/2, pi/2].</returns>
		public static double ASIN(double a)
		{
			// An input outside [-1, 1] gives NaN rather than an exception.
			return Math.Asin(a);
		}

		/// <summary>
		/// Returns the angle whose cosine is the specified number.
		/// </summary>
		/// <param name="a">The cosine. Must be in the interval [-1, 1].</param>
		/// <returns>Angle whose cosine equals a, in radians in the interval [0, pi].</returns>
		public static double ACOS(double a)
		{
			// An input outside [-1, 1] gives NaN rather than an exception.
			return Math.Acos(a);
		}

		/// <summary>
		/// Returns the angle whose tangent is the specified value.
		/// </summary>
		/// <param name="a">The tangent.</param>
		/// <returns>Angle whose tangent equals a, in radians in the interval [-pi/2, pi/2].</returns>
		public static double ATAN(double a)
		{
			return Math.Atan(a);
		}

		/// <summary>
		/// Returns the angle whose tangent is the quotient of two specified values.
		/// </summary>
		/// <param name="y">The y value.</param>
		/// <param name="x">The x value.</param>
		/// <returns>Angle whose tangent from the point (x, y) equals y/x in radians in the interval [-pi, pi].</returns>
		public static double ATAN2(double y, double x)
		{
			// The argument order is y then x, as in Math.Atan2; ATAN2(1, 0) is pi/2.
			return Math.Atan2(y, x);
		}
		#endregion

		#endregion

	}


	
}
