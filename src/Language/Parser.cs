/*
 * Reads Modest source in two passes over one token list. The first pass parses actions, constants
 * and variables directly. It records only where property and process bodies start, skips each to
 * its ';' or matching '}', and then parses the top-level call or par block. The second pass
 * rewinds to the recorded positions, so bodies and properties may use names declared anywhere in
 * the file. Semantic errors are reported and parsing continues with placeholders, whereas a
 * SyntaxError ends reading at its first occurrence; Build runs only when nothing has failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Modularity;

namespace Modest.Language
{
	sealed class SyntaxError : Exception
	{
		public SyntaxError(SourceLocation location, string message) : base(message) { Location = location; }
		public SourceLocation Location { get; }
	}

	/// <summary>
	/// An empty Text marks the end of the file, and Lex ends every list with such a token, so Peek
	/// at the end finds it instead of running off the list.
	/// </summary>
	sealed record Token(string Text, bool IsName, bool IsNumber, SourceLocation Location);

	/// <summary>
	/// Action is the enum's default, so a Stmt that Statement never reclassifies counts as an
	/// action.
	/// </summary>
	enum Kind { Action, Seq, Alt, Do, Break, When, Invariant, Stop, Call }

	/// <summary>A statement; an action's palt branches and a process body are Seq statements (a branch's weight in Expr).</summary>
	sealed class Stmt
	{
		public Kind Kind;
		public string Name;
		public SourceLocation Location;
		public Expression Expr;
		public List<Assignment> Assigns = new();
		public List<Stmt> Items = new();
	}

	/// <summary>Reads Modest source text: lexer and recursive-descent parser.</summary>
	sealed partial class ModestReader
	{
		/// <summary>
		/// Lex takes the first entry that matches, so each symbol comes before its own prefixes: {=
		/// before {, &lt;= before &lt;, and == and =&gt; before =.
		/// </summary>
		static readonly string[] Symbols = { "{=", "=}", "::", "..", "<>", "<=", ">=", "==", "!=", "=>", "&&", "||", "(", ")", "{", "}", "[", "]", ";", ",", ":", "<", ">", "=", "!", "+", "-", "*", "/" };
		/// <summary>
		/// Binary operator levels from loosest to tightest; Expr walks them by index.
		/// </summary>
		static readonly string[][] Levels = { new[] { "=>" }, new[] { "||" }, new[] { "&&" }, new[] { "==", "!=" }, new[] { "<", "<=", ">", ">=" }, new[] { "+", "-" }, new[] { "*", "/" } };
		static readonly HashSet<string> Keywords = new() { "action", "const", "int", "real", "bool", "clock", "transient", "property", "process", "par", "alt", "do", "palt", "when", "invariant", "stop", "break", "tau", "true", "false" };

		readonly string file;
		readonly Action<ILocation, string> report;
		/// <summary>
		/// Actions, constants, variables and processes share one namespace; only constants and
		/// variables enter symbols.
		/// </summary>
		readonly HashSet<string> declared = new();
		readonly List<EdgeLabel> actions = new();
		readonly Dictionary<string, VariableSymbol> symbols = new();
		readonly List<Constant> constants = new();
		readonly List<VariableSymbol> variables = new();
		readonly List<Expression> initialValues = new();
		readonly List<Property> properties = new();
		readonly Dictionary<string, Stmt> processes = new();
		/// <summary>
		/// calls gathers every call statement for the final undeclared-process check; top holds the
		/// calls that are composed in parallel.
		/// </summary>
		readonly List<Stmt> calls = new(), top = new();
		List<Token> tokens;
		/// <summary>
		/// loops counts the enclosing do statements during parsing, for the break check.
		/// </summary>
		int pos, loops;
		bool failed;

		public ModestReader(string file, Action<ILocation, string> report)
		{
			this.file = file;
			this.report = report;
		}

		/// <summary>The network, or null after reporting errors.</summary>
		public AutomataNetwork Read(string text)
		{
			try
			{
				tokens = Lex(text);
				var deferred = new List<(int Pos, string Process)>();
				while (true)
				{
					if (Accept("action"))
					{
						do
						{
							var n = Declare(ExpectName());
							actions.Add(new EdgeLabel(n.Text));
						} while (Accept(","));
						Expect(";");
					}
					else if (Accept("const"))
					{
						var t = tokens[pos++];
						// The type token is consumed before it is checked; an int constant gets no
						// bounds.
						VariableType type = t.Text switch { "int" => new IntType(null, null), "real" => RealType.Instance, "bool" => BoolType.Instance, _ => throw Fail(t, "a type") };
						var n = Declare(ExpectName());
						var symbol = symbols[n.Text] = new VariableSymbol(n.Text, type, VariableSymbolTag.Constant, n.Location);
						constants.Add(new Constant(symbol, Accept("=") ? Expr() : null));
						Expect(";");
					}
					else if (Accept("property"))
					{
						// Only the position after the keyword is saved; the property itself is
						// parsed in the second pass.
						deferred.Add((pos, null));
						while (Peek.Text != ";" && Peek.Text != "")
							pos++;
						Expect(";");
					}
					else if (Accept("process"))
					{
						var n = Declare(ExpectName());
						Expect("(");
						Expect(")");
						// The saved position points at the body's '{'. Braces are counted to skip
						// to the matching '}', and reaching the end of the file inside a body is a
						// syntax error.
						deferred.Add((pos, n.Text));
						Expect("{");
						for (int depth = 1; depth > 0; pos++)
							depth += Peek.Text == "{" ? 1 : Peek.Text == "}" ? -1 : Peek.Text == "" ? throw Fail(Peek, "'}'") : 0;
					}
					else if (Peek.Text is "int" or "bool" or "clock" or "transient")
						Variables();
					else
						break;
				}
				// After the declarations comes either a par block of '::'-prefixed calls or a
				// single call.
				if (Accept("par"))
				{
					Expect("{");
					do
					{
						Expect("::");
						top.Add(Call());
					} while (Peek.Text != "}");
					Expect("}");
				}
				else
					top.Add(Call());
				if (Peek.Text != "")
					throw Fail(Peek, "end of file");
				// Second pass: pos is rewound to each saved position in source order.
				foreach (var d in deferred)
				{
					pos = d.Pos;
					if (d.Process == null)
						Property();
					else
					{
						var body = new Stmt { Kind = Kind.Seq, Location = Expect("{").Location };
						// An empty body stays a Seq with no items, which compiles to a plain
						// continuation.
						if (Peek.Text != "}")
							body = Seq();
						Expect("}");
						processes[d.Process] = body;
					}
				}
				// This check runs only now, because calls inside bodies are collected during the
				// second pass.
				foreach (var call in calls.Where(c => !processes.ContainsKey(c.Name)))
					Error(call.Location, "undeclared process '" + call.Name + "'");
			}
			catch (SyntaxError e)
			{
				// Only the first syntax error is reported, since reading stops there.
				Error(e.Location, e.Message);
			}
			return failed ? null : Build();
		}

		void Error(SourceLocation location, string message)
		{
			failed = true;
			report(location, message);
		}

		List<Token> Lex(string text)
		{
			var list = new List<Token>();
			int i = 0, line = 1, lineStart = 0;
			while (true)
			{
				while (i < text.Length)
				{
					// Each round skips one whitespace character, a line comment up to its newline,
					// or a block comment through its closing marker, counting newlines on the way
					// so locations stay right.
					int end = i + 1;
					if (text.AsSpan(i).StartsWith("//"))
						end = text.IndexOf('\n', i) is int n && n >= 0 ? n : text.Length;
					else if (text.AsSpan(i).StartsWith("/*"))
						end = text.IndexOf("*/", i + 2, StringComparison.Ordinal) is int n && n >= 0 ? n + 2 : throw new SyntaxError(new SourceLocation(file, line, i - lineStart + 1), "unterminated comment");
					else if (!char.IsWhiteSpace(text[i]))
						break;
					for (; i < end; i++)
						if (text[i] == '\n')
						{
							line++;
							lineStart = i + 1;
						}
				}
				var location = new SourceLocation(file, line, i - lineStart + 1);
				if (i >= text.Length)
				{
					list.Add(new Token("", false, false, location));
					return list;
				}
				int start = i;
				// The first character decides whether the token is a name, a number or a symbol.
				bool name = char.IsLetter(text[i]) || text[i] == '_', number = char.IsDigit(text[i]);
				if (name)
					while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
						i++;
				else if (number)
				{
					while (i < text.Length && char.IsDigit(text[i]))
						i++;
					// A fraction needs a digit after the dot, so 1..5 lexes as 1, .. and 5.
					if (i + 1 < text.Length && text[i] == '.' && char.IsDigit(text[i + 1]))
						for (i++; i < text.Length && char.IsDigit(text[i]); )
							i++;
				}
				else
					i += Symbols.FirstOrDefault(s => text.AsSpan(i).StartsWith(s))?.Length ?? throw new SyntaxError(location, "unexpected character '" + text[i] + "'");
				list.Add(new Token(text.Substring(start, i - start), name, number, location));
			}
		}

		Token Peek => tokens[pos];

		/// <summary>
		/// Produces messages such as expected ';' but found 'x', naming the end of the file when
		/// the token is empty.
		/// </summary>
		static SyntaxError Fail(Token t, string expected) => new SyntaxError(t.Location, "expected " + expected + " but found " + (t.Text == "" ? "end of file" : "'" + t.Text + "'"));

		bool Accept(string text)
		{
			if (Peek.Text != text)
				return false;
			pos++;
			return true;
		}

		Token Expect(string text) => Peek.Text == text ? tokens[pos++] : throw Fail(Peek, "'" + text + "'");

		/// <summary>
		/// Keywords never count as names.
		/// </summary>
		Token ExpectName(string what = "a name") => Peek.IsName && !Keywords.Contains(Peek.Text) ? tokens[pos++] : throw Fail(Peek, what);

		Token Declare(Token name)
		{
			// A duplicate name is reported, but the token is still returned so parsing can
			// continue.
			if (!declared.Add(name.Text))
				Error(name.Location, "'" + name.Text + "' is already declared");
			return name;
		}

		VariableSymbol Lookup(Token name)
		{
			if (symbols.TryGetValue(name.Text, out var symbol))
				return symbol;
			Error(name.Location, "undeclared name '" + name.Text + "'");
			// An unknown name is reported and replaced by a fresh bool global, so the expression
			// can still be built.
			return new VariableSymbol(name.Text, BoolType.Instance, VariableSymbolTag.GlobalVariable, name.Location);
		}

		void Variables()
		{
			// transient may prefix only int or bool; a transient clock falls through to the error
			// below.
			var tag = Accept("transient") ? VariableSymbolTag.TransientVariable : VariableSymbolTag.GlobalVariable;
			var t = tokens[pos++];
			VariableType type;
			Expression initial;
			if (t.Text == "int")
			{
				Expression low = null, high = null;
				if (Accept("("))
				{
					low = Expr();
					Expect("..");
					high = Expr();
					Expect(")");
				}
				type = new IntType(low, high);
				// Without an explicit value, a bounded int starts at its lower bound and an
				// unbounded one at 0; bool starts false and clock starts at 0.
				initial = low ?? new NumericValue(0, t.Location);
			}
			else if (t.Text == "bool")
			{
				type = BoolType.Instance;
				initial = new BooleanValue(false, t.Location);
			}
			else if (t.Text == "clock" && tag == VariableSymbolTag.GlobalVariable)
			{
				type = RealType.Instance;
				initial = new NumericValue(0, t.Location);
			}
			else
				throw Fail(t, "'int' or 'bool'");
			do
			{
				var n = Declare(ExpectName());
				// All names in one declaration share its type and tag; each name gets its own
				// initial value.
				var symbol = symbols[n.Text] = new VariableSymbol(n.Text, type, tag, n.Location);
				variables.Add(symbol);
				initialValues.Add(Accept("=") ? Expr() : initial);
			} while (Accept(","));
			Expect(";");
		}

		void Property()
		{
			var n = ExpectName();
			Expect("=");
			var kind = ExpectName("a property");
			// Pmax and Xmax maximise, while Pmin and Xmin minimise.
			bool maximum = kind.Text is "Pmax" or "Xmax";
			Expect("(");
			if (kind.Text is "Pmax" or "Pmin")
			{
				Expect("<>");
				Expression bound = null;
				SourceLocation at = null;
				if (Accept("["))
				{
					// A bound [T <= b] turns the goal into goal && global time <= b, so Pmax(<> [T
					// <= 10] done) asks for done to hold by time 10.
					at = Expect("T").Location;
					Expect("<=");
					bound = Expr();
					Expect("]");
				}
				var goal = Expr();
				if (bound != null)
					goal = new BooleanAnd(goal, new LessThanOrEqual(new VariableReference(VariableSymbol.GlobalTime, at), bound, at), at);
				properties.Add(new Property(n.Text, n.Location, PropertyClass.Probability, maximum, goal, null, null));
			}
			else if (kind.Text is "Xmax" or "Xmin")
			{
				Expect("S");
				Expect("(");
				var r = ExpectName();
				var reward = Lookup(r);
				// Checking symbols avoids a second report for a name that Lookup has already
				// flagged as undeclared.
				if (reward.Tag != VariableSymbolTag.TransientVariable && symbols.ContainsKey(r.Text))
					Error(r.Location, "'" + r.Text + "' is not a transient variable");
				Expect(")");
				Expect(",");
				properties.Add(new Property(n.Text, n.Location, PropertyClass.RewardBounded, maximum, Expr(), reward, null));
			}
			else
				throw Fail(kind, "Pmax, Pmin, Xmax or Xmin");
			Expect(")");
			Expect(";");
		}

		Stmt Call()
		{
			var n = ExpectName("a process call");
			Expect("(");
			Expect(")");
			var call = new Stmt { Kind = Kind.Call, Name = n.Text, Location = n.Location };
			calls.Add(call);
			return call;
		}

		/// <summary>
		/// These tokens close a sequence: the end of a block, the next alternative, the next palt
		/// branch, or the end of the file.
		/// </summary>
		bool EndsSeq => Peek.Text is "}" or "::" or ":" or "";

		Stmt Seq()
		{
			var s = new Stmt { Kind = Kind.Seq, Location = Peek.Location };
			s.Items.Add(Statement());
			// A ';' right before a closer ends the sequence, so trailing semicolons are accepted.
			while (Accept(";") && !EndsSeq)
				s.Items.Add(Statement());
			return s;
		}

		Stmt Statement()
		{
			var t = Peek;
			var s = new Stmt { Location = t.Location };
			if (Accept("{"))
			{
				s = Seq();
				Expect("}");
			}
			else if (Accept("alt") || Accept("do"))
			{
				s.Kind = t.Text == "do" ? Kind.Do : Kind.Alt;
				// A break inside an alt nested in a do still sees loops above 0.
				loops += s.Kind == Kind.Do ? 1 : 0;
				Expect("{");
				do
				{
					Expect("::");
					s.Items.Add(Seq());
				} while (Peek.Text != "}");
				Expect("}");
				loops -= s.Kind == Kind.Do ? 1 : 0;
			}
			else if (Accept("when") || Accept("invariant"))
			{
				s.Kind = t.Text == "when" ? Kind.When : Kind.Invariant;
				Expect("(");
				s.Expr = Expr();
				Expect(")");
				// when and invariant govern exactly one following statement.
				s.Items.Add(Statement());
			}
			else if (Accept("stop"))
				s.Kind = Kind.Stop;
			else if (Accept("break"))
			{
				s.Kind = Kind.Break;
				if (loops == 0)
					Error(t.Location, "'break' outside of a do loop");
			}
			else if (t.Text == "{=")
			{
				// An assignment block on its own is a tau action that carries those assignments.
				s.Name = "tau";
				s.Assigns = Assigns();
			}
			else if (t.IsName && tokens[pos + 1].Text == "(" && !Keywords.Contains(t.Text))
				s = Call();
			else
			{
				// A name followed by '(' was already taken as a call above, so what remains is tau
				// or an action name.
				s.Name = Accept("tau") ? "tau" : ExpectName("a statement").Text;
				// Undeclared actions are reported here; the builder would otherwise turn them into
				// silent edges.
				if (s.Name != "tau" && !actions.Any(a => a.Name == s.Name))
					Error(t.Location, "undeclared action '" + s.Name + "'");
				if (Peek.Text == "{=")
					s.Assigns = Assigns();
				if (Accept("palt"))
				{
					Expect("{");
					do
					{
						// Each branch is :weight: followed by optional assignments and, after a
						// ';', an optional continuation, for example palt { :1: {= x = 1 =} :3: {=
						// x = 2 =}; P() }.
						var branch = new Stmt { Kind = Kind.Seq, Location = Expect(":").Location, Expr = Expr() };
						Expect(":");
						bool more = true;
						if (Peek.Text == "{=")
						{
							branch.Assigns = Assigns();
							// Without a ';' after the assignments, the branch has no continuation.
							more = Accept(";");
						}
						// Only the parsed items are kept; the branch's own Seq node holds the
						// weight and the assignments.
						if (more && !EndsSeq)
							branch.Items = Seq().Items;
						s.Items.Add(branch);
					} while (Peek.Text != "}");
					Expect("}");
				}
			}
			return s;
		}

		List<Assignment> Assigns()
		{
			Expect("{=");
			var list = new List<Assignment>();
			// An empty block {= =} yields no assignments.
			if (Peek.Text != "=}")
				do
				{
					var n = ExpectName();
					var target = Lookup(n);
					// Assigning to a constant is reported, yet the assignment is kept so parsing
					// goes on.
					if (target.Tag == VariableSymbolTag.Constant)
						Error(n.Location, "cannot assign to constant '" + n.Text + "'");
					Expect("=");
					list.Add(new Assignment(target, Expr()));
				} while (Accept(","));
			Expect("=}");
			return list;
		}

		Expression Expr(int level = 0)
		{
			// Beyond the tightest binary level come the unary operators and the atoms.
			if (level == Levels.Length)
				return Unary();
			var left = Expr(level + 1);
			while (Levels[level].Contains(Peek.Text))
			{
				var op = tokens[pos++];
				// The implication level parses its right side at the same level, which makes =>
				// right-associative: a => b => c means a => (b => c). Every other level is
				// left-associative, so a - b - c means (a - b) - c.
				var right = Expr(level == 0 ? 0 : level + 1);
				ILocation at = op.Location;
				left = op.Text switch
				{
					"=>" => new Implication(left, right, at),
					"||" => new BooleanOr(left, right, at),
					"&&" => new BooleanAnd(left, right, at),
					"==" => new Equal(left, right, at),
					"!=" => new NotEqual(left, right, at),
					"<" => new LessThan(left, right, at),
					"<=" => new LessThanOrEqual(left, right, at),
					">" => new GreaterThan(left, right, at),
					">=" => new GreaterThanOrEqual(left, right, at),
					"+" => new Addition(left, right, at),
					"-" => new Subtraction(left, right, at),
					"*" => new Multiplication(left, right, at),
					_ => new Division(left, right, at)
				};
			}
			return left;
		}

		Expression Unary()
		{
			var t = Peek;
			// Prefix operators recurse, so - - x and !!b nest.
			if (Accept("!"))
				return new BooleanNot(Unary(), t.Location);
			if (Accept("-"))
				return new Negation(Unary(), t.Location);
			if (Accept("("))
			{
				var e = Expr();
				Expect(")");
				return e;
			}
			if (Accept("true") || Accept("false"))
				return new BooleanValue(t.Text == "true", t.Location);
			if (t.IsNumber)
			{
				pos++;
				// Numbers are parsed with the invariant culture, which matches the lexer's dot.
				return new NumericValue(double.Parse(t.Text, CultureInfo.InvariantCulture), t.Location);
			}
			// Anything else must be the name of a variable or constant.
			return new VariableReference(Lookup(ExpectName("an expression")), t.Location);
		}
	}
}
