/*
 * Reads criteria text into an operator tree by recursive descent. Precedence from loose to
 * tight: Or, And, Not, comparison (also Is Null, In, Between), + and -, * / and %, unary minus.
 * Property paths are names joined by dots, [bracketed] names that may hold spaces and dots, and
 * leading ^ steps. A path followed by [condition] and/or .Count(), .Exists(), .Sum(expr) ...
 * is an aggregate over that collection; a bare Count() or Sum(expr) aggregates the current
 * group. Integer literals are Int32 (Int64 when too big), literals with a fraction are Decimal.
 * Keywords, function and aggregate names are case-insensitive.
 */
using System;
using System.Collections;
using System.Globalization;
using DevExpress.Data.Filtering.Exceptions;

namespace DevExpress.Data.Filtering.Helpers {
	/// <summary>
	/// The scanner keeps the current token in fields, and every grammar method expects that token
	/// to be loaded already; Parse resets the position, so calling it again rereads the text from
	/// the start.
	/// </summary>
	public class CriteriaParser {
		enum TokenKind {
			End,
			Name,
			Number,
			String,
			Symbol
		}
		/// <summary>
		/// Lower case because the check in ParsePrimary lowers the token first; these names cannot
		/// start a property path unless written in brackets.
		/// </summary>
		static readonly string[] ReservedWords = new string[] { "and", "or", "not", "is", "in", "between" };
		string text;
		/// <summary>
		/// Index just past the current token; IsCall and the bracketed-name branch of ParsePath
		/// read the raw text from here.
		/// </summary>
		int position;
		TokenKind kind;
		string token;
		/// <summary>
		/// The parsed value of a number or string token, null for other kinds.
		/// </summary>
		object tokenValue;
		/// <summary>
		/// Start of the current token; error messages report this zero-based index.
		/// </summary>
		int tokenStart;
		public CriteriaParser(string text) {
			this.text = text;
		}
		/// <summary>
		/// Empty or blank text gives null.
		/// </summary>
		public CriteriaOperator Parse() {
			if(text == null || text.Trim().Length == 0)
				return null;
			position = 0;
			// Loads the first token before descent starts.
			Next();
			CriteriaOperator result = ParseOr();
			// Text left over after a full expression fails here, e.g. "A = 1 B" reports 'B' at
			// position 6.
			if(kind != TokenKind.End)
				throw Unexpected();
			return result;
		}
		#region scanning
		CriteriaParserException Error(int at, string description) {
			return new CriteriaParserException(string.Format(CultureInfo.InvariantCulture, "Criteria syntax error at position {0}: {1}", at, description));
		}
		CriteriaParserException Unexpected() {
			if(kind == TokenKind.End)
				return Error(tokenStart, "unexpected end of text.");
			return Error(tokenStart, "unexpected '" + token + "'.");
		}
		void SkipSpaces() {
			while(position < text.Length && char.IsWhiteSpace(text[position]))
				position++;
		}
		static bool IsNameChar(char c) {
			return char.IsLetterOrDigit(c) || c == '_';
		}
		void Next() {
			SkipSpaces();
			tokenStart = position;
			tokenValue = null;
			if(position >= text.Length) {
				kind = TokenKind.End;
				token = string.Empty;
				return;
			}
			char c = text[position];
			// Digits are checked first, so a token starting with a digit is always a number, while
			// names may contain digits after their first character, e.g. "A1".
			if(char.IsDigit(c)) {
				ScanNumber();
			} else if(IsNameChar(c)) {
				while(position < text.Length && IsNameChar(text[position]))
					position++;
				kind = TokenKind.Name;
				token = text.Substring(tokenStart, position - tokenStart);
			} else if(c == '\'') {
				ScanString();
			} else {
				kind = TokenKind.Symbol;
				// Two-character symbols are tried first so "<=" is not read as "<" followed by
				// "=".
				string two = position + 1 < text.Length ? text.Substring(position, 2) : string.Empty;
				if(two == "==" || two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "&&" || two == "||")
					token = two;
				else if("=<>!+-*/%()[],.^".IndexOf(c) >= 0)
					token = c.ToString();
				else
					throw Error(position, "unexpected character '" + c + "'.");
				position += token.Length;
			}
		}
		void ScanNumber() {
			while(position < text.Length && char.IsDigit(text[position]))
				position++;
			// A dot counts as a fraction only when a digit follows it, so in "5.Foo" the dot stays
			// a separate symbol.
			bool fraction = position + 1 < text.Length && text[position] == '.' && char.IsDigit(text[position + 1]);
			if(fraction) {
				position++;
				while(position < text.Length && char.IsDigit(text[position]))
					position++;
			}
			kind = TokenKind.Number;
			token = text.Substring(tokenStart, position - tokenStart);
			int intValue;
			long longValue;
			// "1.5" gives decimal 1.5, "3000000000" overflows Int32 and gives Int64, and anything
			// past Int64 fails. Signs are never part of the token: "-5" is unary minus applied to
			// 5.
			if(fraction)
				tokenValue = decimal.Parse(token, CultureInfo.InvariantCulture);
			else if(int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out intValue))
				tokenValue = intValue;
			else if(long.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out longValue))
				tokenValue = longValue;
			else
				throw Error(tokenStart, "the number " + token + " is too large.");
		}
		/// <summary>
		/// A quote inside the string is written twice.
		/// </summary>
		void ScanString() {
			System.Text.StringBuilder value = new System.Text.StringBuilder();
			position++;
			while(true) {
				if(position >= text.Length)
					throw Error(tokenStart, "the string is not closed.");
				// Reads the characters after the opening quote.
				char c = text[position++];
				if(c == '\'') {
					// A doubled quote skips its second character and falls through to append one
					// quote, so 'it''s' yields it's.
					if(position < text.Length && text[position] == '\'') {
						position++;
					} else
						break;
				}
				value.Append(c);
			}
			kind = TokenKind.String;
			// The token keeps the raw quoted text for error messages; the unescaped text is the
			// value.
			token = text.Substring(tokenStart, position - tokenStart);
			tokenValue = value.ToString();
		}
		bool IsSymbol(string symbol) {
			return kind == TokenKind.Symbol && token == symbol;
		}
		bool IsKeyword(string keyword) {
			return kind == TokenKind.Name && string.Equals(token, keyword, StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// True when the current name is directly followed by an opening parenthesis.
		/// </summary>
		bool IsCall() {
			// Peeks past white space without moving the position, so "Count (" also counts as a
			// call.
			int next = position;
			while(next < text.Length && char.IsWhiteSpace(text[next]))
				next++;
			return kind == TokenKind.Name && next < text.Length && text[next] == '(';
		}
		void Expect(string symbol) {
			if(!IsSymbol(symbol))
				throw Error(tokenStart, "'" + symbol + "' expected.");
			Next();
		}
		void ExpectKeyword(string keyword) {
			if(!IsKeyword(keyword))
				throw Error(tokenStart, "'" + keyword + "' expected.");
			Next();
		}
		#endregion
		#region grammar
		CriteriaOperator ParseOr() {
			CriteriaOperator left = ParseAnd();
			while(IsKeyword("Or") || IsSymbol("||")) {
				Next();
				// Combine flattens, so "a or b or c" becomes one Or group of three operands.
				left = GroupOperator.Combine(GroupOperatorType.Or, left, ParseAnd());
			}
			return left;
		}
		CriteriaOperator ParseAnd() {
			CriteriaOperator left = ParseNot();
			while(IsKeyword("And") || IsSymbol("&&")) {
				Next();
				left = GroupOperator.Combine(GroupOperatorType.And, left, ParseNot());
			}
			return left;
		}
		CriteriaOperator ParseNot() {
			if(IsKeyword("Not") || IsSymbol("!")) {
				Next();
				// Recursive, so "not not a" nests twice; Not binds looser than comparisons, so
				// "not A = 1" is Not(A = 1).
				return new UnaryOperator(UnaryOperatorType.Not, ParseNot());
			}
			return ParseComparison();
		}
		CriteriaOperator ParseComparison() {
			CriteriaOperator left = ParseAdditive();
			// Only one comparison is read: in "a = b = c" the second "=" is left over and Parse
			// reports it.
			if(kind == TokenKind.Symbol) {
				BinaryOperatorType type;
				switch(token) {
					case "=":
					case "==":
						type = BinaryOperatorType.Equal;
						break;
					case "<>":
					case "!=":
						type = BinaryOperatorType.NotEqual;
						break;
					case "<":
						type = BinaryOperatorType.Less;
						break;
					case "<=":
						type = BinaryOperatorType.LessOrEqual;
						break;
					case ">":
						type = BinaryOperatorType.Greater;
						break;
					case ">=":
						type = BinaryOperatorType.GreaterOrEqual;
						break;
					// Other symbols such as ')', ',' or ']' end the expression and are left to the
					// caller.
					default:
						return left;
				}
				Next();
				return new BinaryOperator(left, ParseAdditive(), type);
			}
			if(IsKeyword("Is")) {
				Next();
				bool not = IsKeyword("Not");
				if(not)
					Next();
				ExpectKeyword("Null");
				CriteriaOperator isNull = new NullOperator(left);
				// "A is not null" becomes Not(IsNull(A)).
				return not ? new UnaryOperator(UnaryOperatorType.Not, isNull) : isNull;
			}
			if(IsKeyword("In")) {
				Next();
				return new InOperator(left, ParseArguments());
			}
			if(IsKeyword("Between")) {
				Next();
				// Remembers where the parenthesis starts, so a wrong count is reported there.
				int at = tokenStart;
				CriteriaOperator[] bounds = ParseArguments();
				if(bounds.Length != 2)
					throw Error(at, "Between takes two values.");
				return new BetweenOperator(left, bounds[0], bounds[1]);
			}
			return left;
		}
		CriteriaOperator ParseAdditive() {
			CriteriaOperator left = ParseMultiplicative();
			while(IsSymbol("+") || IsSymbol("-")) {
				BinaryOperatorType type = token == "+" ? BinaryOperatorType.Plus : BinaryOperatorType.Minus;
				Next();
				// Left-associative: "a - b - c" is (a - b) - c.
				left = new BinaryOperator(left, ParseMultiplicative(), type);
			}
			return left;
		}
		CriteriaOperator ParseMultiplicative() {
			CriteriaOperator left = ParseUnary();
			while(IsSymbol("*") || IsSymbol("/") || IsSymbol("%")) {
				BinaryOperatorType type = token == "*" ? BinaryOperatorType.Multiply : token == "/" ? BinaryOperatorType.Divide : BinaryOperatorType.Modulo;
				Next();
				left = new BinaryOperator(left, ParseUnary(), type);
			}
			return left;
		}
		CriteriaOperator ParseUnary() {
			if(IsSymbol("-")) {
				Next();
				return new UnaryOperator(UnaryOperatorType.Minus, ParseUnary());
			}
			return ParsePrimary();
		}
		/// <summary>
		/// A parenthesized, comma-separated list of at least one expression.
		/// </summary>
		CriteriaOperator[] ParseArguments() {
			ArrayList list = new ArrayList();
			Expect("(");
			// Starts with one expression, so an empty "()" fails in ParsePrimary with an
			// unexpected ')'.
			list.Add(ParseOr());
			while(IsSymbol(",")) {
				Next();
				list.Add(ParseOr());
			}
			Expect(")");
			return (CriteriaOperator[])list.ToArray(typeof(CriteriaOperator));
		}
		CriteriaOperator ParsePrimary() {
			if(kind == TokenKind.Number || kind == TokenKind.String) {
				// Saved before Next replaces the token value.
				object value = tokenValue;
				Next();
				return new OperandValue(value);
			}
			if(IsSymbol("(")) {
				Next();
				CriteriaOperator inner = ParseOr();
				Expect(")");
				return inner;
			}
			if(IsKeyword("True") || IsKeyword("False") || IsKeyword("Null")) {
				object value = IsKeyword("Null") ? null : (object)IsKeyword("True");
				Next();
				return new OperandValue(value);
			}
			if(IsCall()) {
				FunctionOperatorType function;
				// Function names are tried before aggregate names; a call with any other name
				// falls through to ParsePath, which returns the bare name and leaves '(' to fail
				// later as unexpected.
				if(Enum.TryParse(token, true, out function)) {
					Next();
					return new FunctionOperator(function, ParseArguments());
				}
				if(IsAggregateName())
					return ParseAggregate(null, null);
			}
			// True, False and Null were handled above, so a property with one of those names, or a
			// reserved word, must be written in brackets.
			if((kind == TokenKind.Name && Array.IndexOf(ReservedWords, token.ToLowerInvariant()) < 0) || IsSymbol("[") || IsSymbol("^"))
				return ParsePath();
			throw Unexpected();
		}
		bool IsAggregateName() {
			Aggregate aggregate;
			return kind == TokenKind.Name && Enum.TryParse(token, true, out aggregate);
		}
		/// <summary>
		/// Reads the segments of a property path. A bracket right after the path opens the
		/// condition of an aggregate, and a dot followed by an aggregate call ends the path as a
		/// collection.
		/// </summary>
		CriteriaOperator ParsePath() {
			ArrayList segments = new ArrayList();
			while(true) {
				if(IsSymbol("[")) {
					// The name is read straight from the text up to the first ']', so it cannot
					// hold ']'; "[Order Date]" gives the segment "Order Date".
					int close = text.IndexOf(']', position);
					if(close < 0)
						throw Error(tokenStart, "']' expected.");
					segments.Add(text.Substring(position, close - position));
					position = close + 1;
				} else if(kind == TokenKind.Name || IsSymbol("^")) {
					// "^" is kept as its own segment; joining with dots turns "^.Name" into the
					// "^." step the evaluator strips.
					segments.Add(token);
				} else
					throw Error(tokenStart, "property name expected.");
				Next();
				// A bracket right after a segment opens a condition, as in "Orders[Total >
				// 5].Count()", and must be followed by a dot and an aggregate call.
				if(IsSymbol("[")) {
					Next();
					CriteriaOperator condition = ParseOr();
					Expect("]");
					Expect(".");
					if(!IsCall() || !IsAggregateName())
						throw Error(tokenStart, "aggregate function expected.");
					return ParseAggregate(JoinPath(segments), condition);
				}
				if(!IsSymbol("."))
					return JoinPath(segments);
				Next();
				// Only a name followed by '(' ends the path: "Orders.Count()" aggregates Orders,
				// while "Customer.Count" reads a property named Count.
				if(IsCall() && IsAggregateName())
					return ParseAggregate(JoinPath(segments), null);
			}
		}
		static OperandProperty JoinPath(ArrayList segments) {
			// Bracketed segments are joined as they are, so "[a.b]" yields the same path as "a.b".
			return new OperandProperty(string.Join(".", (string[])segments.ToArray(typeof(string))));
		}
		/// <summary>
		/// The current token is the aggregate's name; the parentheses may be empty.
		/// </summary>
		CriteriaOperator ParseAggregate(OperandProperty collection, CriteriaOperator condition) {
			// Callers have already checked the name with IsAggregateName, so this parse succeeds.
			Aggregate aggregate = (Aggregate)Enum.Parse(typeof(Aggregate), token, true);
			Next();
			Expect("(");
			CriteriaOperator expression = null;
			// Empty parentheses leave the expression null, as Count() and Exists() use it.
			if(!IsSymbol(")"))
				expression = ParseOr();
			Expect(")");
			return new AggregateOperand(collection, expression, aggregate, condition);
		}
		#endregion
	}
}
