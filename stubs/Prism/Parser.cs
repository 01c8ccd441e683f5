// Stands in for the PRISM model checker: a small working replacement used because PRISM itself is not available here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Modest.Stubs.Prism
{
	/// <summary>A lexical token.</summary>
	internal sealed record Token(string Kind, string Text, int Line);

	/// <summary>An expression tree node; values are doubles, booleans are 0/1.</summary>
	internal sealed class Expr
	{
		public string Op, Name;
		public Expr L, R;
		public double Val;

		static double B(bool b) => b ? 1 : 0;
		static readonly Dictionary<string, Func<double, double, double>> Bin = new()
		{
			["*"] = (a, b) => a * b, ["/"] = (a, b) => a / b, ["+"] = (a, b) => a + b, ["-"] = (a, b) => a - b,
			["<"] = (a, b) => B(a < b), ["<="] = (a, b) => B(a <= b), [">"] = (a, b) => B(a > b), [">="] = (a, b) => B(a >= b),
			["="] = (a, b) => B(a == b), ["!="] = (a, b) => B(a != b), ["&"] = (a, b) => B(a != 0 && b != 0),
			["|"] = (a, b) => B(a != 0 || b != 0), ["=>"] = (a, b) => B(a == 0 || b != 0),
		};
		static readonly HashSet<string> Cmp = new() { "<", "<=", ">", ">=", "=", "!=" };

		/// <summary>Compiles the expression into a function over a state.</summary>
		public Func<int[], double> Compile(Model m)
		{
			switch (Op)
			{
				case "num": { var v = Val; return s => v; }
				case "id":
					if (m.Consts.TryGetValue(Name, out var c)) return s => c;
					if (m.VarByName.TryGetValue(Name, out var x)) { var i = x.Index; return s => s[i]; }
					throw new PrismException($"Unknown identifier \"{Name}\"");
				case "!": { var a = L.Compile(m); return s => a(s) != 0 ? 0 : 1; }
				case "neg": { var a = L.Compile(m); return s => -a(s); }
			}
			var l = L.Compile(m);
			var r = R.Compile(m);
			var f = Bin[Op];
			return s => f(l(s), r(s));
		}

		/// <summary>True if the expression mentions a clock variable.</summary>
		public bool HasClock(Model m) => Op == "id" ? m.VarByName.TryGetValue(Name, out var v) && v.IsClock
			: (L != null && L.HasClock(m)) || (R != null && R.HasClock(m));

		/// <summary>True if the expression mentions no variable.</summary>
		public bool IsConst(Model m) => Op == "id" ? m.Consts.ContainsKey(Name)
			: (L == null || L.IsConst(m)) && (R == null || R.IsConst(m));

		/// <summary>Collects the constants that clocks are compared with.</summary>
		public void ClockBounds(Model m, List<double> acc)
		{
			if (Cmp.Contains(Op))
			{
				if (L.HasClock(m) && R.IsConst(m)) acc.Add(R.Compile(m)(null));
				if (R.HasClock(m) && L.IsConst(m)) acc.Add(L.Compile(m)(null));
			}
			L?.ClockBounds(m, acc);
			R?.ClockBounds(m, acc);
		}
	}

	/// <summary>A property Pmin/Pmax/Rmin/Rmax=? [ F goal ].</summary>
	internal sealed class Property
	{
		public string Text, Reward;
		public bool IsReward, Max;
		public Expr Goal;
	}

	/// <summary>Recursive-descent parser for models and properties.</summary>
	internal sealed class Parser
	{
		/// <summary>
		/// The lexer has no rule for comments, so a // comment, which PRISM allows in model and
		/// property files, lexes as two division signs and then fails to parse.
		/// </summary>
		static readonly Regex Lex = new(@"\G(?:\s+|(?<id>[A-Za-z_]\w*)|(?<num>\d+(?:\.\d+)?)|""(?<str>[^""]*)""|(?<sym>->|=>|<=|>=|!=|\.\.|[\[\](){};:,'=<>&|!+*/?-]))");
		static readonly string[] Kinds = { "id", "num", "str", "sym" };
		/// <summary>
		/// Only these binary operators exist, so PRISM's &lt;=&gt;, the conditional ? : and
		/// functions such as min, max and floor give a syntax error here.
		/// </summary>
		static readonly string[][] Levels = { new[] { "|" }, new[] { "&" }, new[] { "=", "!=" }, new[] { "<", "<=", ">", ">=" }, new[] { "+", "-" }, new[] { "*", "/" } };
		readonly List<Token> tokens = new();
		readonly string file;
		int pos;

		/// <summary>Tokenises the given source text.</summary>
		public Parser(string src, string file)
		{
			this.file = file;
			int line = 1;
			for (int i = 0; i < src.Length;)
			{
				var mt = Lex.Match(src, i);
				if (!mt.Success) throw new PrismException($"Syntax error (line {line}) in \"{file}\": unexpected character '{src[i]}'");
				i += mt.Length;
				var kind = Kinds.FirstOrDefault(k => mt.Groups[k].Success);
				if (kind != null) tokens.Add(new Token(kind, mt.Groups[kind].Value, line));
				line += mt.Value.Count(c => c == '\n');
			}
			tokens.Add(new Token("eof", "end of file", line));
		}

		Token Peek(int k = 0) => tokens[Math.Min(pos + k, tokens.Count - 1)];
		bool Is(string s, int k = 0) => Peek(k).Kind != "str" && Peek(k).Text == s;
		bool Accept(string s) { if (!Is(s)) return false; pos++; return true; }
		void Expect(string s) { if (!Accept(s)) Fail($"expected \"{s}\""); }
		string Ident() { if (Peek().Kind != "id") Fail("expected identifier"); return tokens[pos++].Text; }
		string Str() { if (Peek().Kind != "str") Fail("expected quoted name"); return tokens[pos++].Text; }
		void Fail(string what) => throw new PrismException($"Syntax error (line {Peek().Line}) in \"{file}\": {what} but found \"{Peek().Text}\"");

		/// <summary>Parses an expression (implication is loosest and right-associative).</summary>
		public Expr ParseExpr()
		{
			var l = ParseLevel(0);
			return Accept("=>") ? new Expr { Op = "=>", L = l, R = ParseExpr() } : l;
		}

		Expr ParseLevel(int lv)
		{
			if (lv == Levels.Length) return ParseUnary();
			var l = ParseLevel(lv + 1);
			for (string op; (op = Levels[lv].FirstOrDefault(o => Is(o))) != null;)
			{
				pos++;
				l = new Expr { Op = op, L = l, R = ParseLevel(lv + 1) };
			}
			return l;
		}

		Expr ParseUnary()
		{
			if (Accept("!")) return new Expr { Op = "!", L = ParseUnary() };
			if (Accept("-")) return new Expr { Op = "neg", L = ParseUnary() };
			if (Accept("(")) { var e = ParseExpr(); Expect(")"); return e; }
			if (Is("true") || Is("false")) return new Expr { Op = "num", Val = tokens[pos++].Text == "true" ? 1 : 0 };
			if (Peek().Kind == "num") return new Expr { Op = "num", Val = double.Parse(tokens[pos++].Text, CultureInfo.InvariantCulture) };
			return new Expr { Op = "id", Name = Ident() };
		}

		/// <summary>Parses a whole model file; open constants take their values from consts.</summary>
		public Model ParseModel(Dictionary<string, string> consts)
		{
			var m = new Model();
			// Only mdp and pta are accepted, while PRISM also reads other model types such as dtmc
			// and ctmc.
			if (Accept("pta")) m.IsPta = true;
			else if (!Accept("mdp")) Fail("expected model type \"mdp\" or \"pta\"");
			while (Peek().Kind != "eof")
			{
				if (Accept("const")) ParseConst(m, consts);
				else if (Accept("global")) m.AddVar(ParseVar());
				else if (Accept("module")) ParseModule(m);
				else if (Accept("rewards")) ParseRewards(m);
				else Fail("expected declaration");
			}
			return m;
		}

		void ParseConst(Model m, Dictionary<string, string> consts)
		{
			// A type is always required, so an untyped const N = 3; fails here, while PRISM takes
			// an untyped constant as int.
			string type = Ident();
			string name = Ident();
			double val;
			if (Accept("=")) val = m.EvalConst(ParseExpr(), name);
			else if (!consts.TryGetValue(name, out var s)) throw new PrismException($"Undefined constant \"{name}\" (use -const {name}=...)");
			else if (type == "bool" && (s == "true" || s == "false")) val = s == "true" ? 1 : 0;
			else if (type == "bool" || !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out val))
				throw new PrismException($"Invalid value \"{s}\" for constant \"{name}\"");
			Expect(";");
			if (type == "int" && val != Math.Floor(val)) throw new PrismException($"Value {val} of constant \"{name}\" is not an integer");
			if (m.Consts.ContainsKey(name)) throw new PrismException($"Duplicate constant \"{name}\"");
			m.Consts[name] = val;
		}

		Var ParseVar()
		{
			var v = new Var { Name = Ident() };
			Expect(":");
			if (Accept("bool")) v.IsBool = true;
			else if (Accept("clock")) v.IsClock = true;
			else { Expect("["); v.Lo = ParseExpr(); Expect(".."); v.Hi = ParseExpr(); Expect("]"); }
			if (Accept("init")) v.Init = ParseExpr();
			Expect(";");
			return v;
		}

		void ParseModule(Model m)
		{
			var mod = new Module { Name = Ident() };
			m.Modules.Add(mod);
			while (!Accept("endmodule"))
			{
				if (Accept("invariant")) { mod.Invariants.Add(ParseExpr()); Expect("endinvariant"); }
				else if (Is("[")) mod.Commands.Add(ParseCommand(mod.Name));
				else m.AddVar(ParseVar());
			}
		}

		Command ParseCommand(string module)
		{
			Expect("[");
			var c = new Command { Module = module, Action = Peek().Kind == "id" ? Ident() : "" };
			Expect("]");
			c.Guard = ParseExpr();
			Expect("->");
			do
			{
				var u = new Update { Prob = new Expr { Op = "num", Val = 1 } };
				bool assignNext = Is("(") && Peek(1).Kind == "id" && Is("'", 2) || Is("true") && (Is(";", 1) || Is("+", 1));
				if (!assignNext) { u.Prob = ParseExpr(); Expect(":"); }
				for (bool more = !Accept("true"); more; more = Accept("&"))
				{
					Expect("(");
					var name = Ident();
					Expect("'"); Expect("=");
					u.Assigns.Add((name, ParseExpr()));
					Expect(")");
				}
				c.Updates.Add(u);
			} while (Accept("+"));
			Expect(";");
			return c;
		}

		void ParseRewards(Model m)
		{
			string name = Str();
			var items = new List<RewardItem>();
			while (!Accept("endrewards"))
			{
				// Every reward item must start with an action in brackets, so a state reward
				// written as guard : value; without brackets fails here, though PRISM accepts it.
				Expect("[");
				var item = new RewardItem { Action = Peek().Kind == "id" ? Ident() : "" };
				Expect("]");
				item.Guard = ParseExpr();
				Expect(":");
				item.Value = ParseExpr();
				Expect(";");
				items.Add(item);
			}
			m.Rewards.Add((name, items));
		}

		/// <summary>Parses a properties file: properties separated by semicolons.</summary>
		public static List<Property> ParseProperties(string src, string file)
		{
			var res = new List<Property>();
			foreach (var chunk in src.Split(';'))
			{
				var text = Regex.Replace(chunk.Trim(), @"\s+", " ");
				if (text.Length > 0) res.Add(new Parser(chunk, file).ParseProperty(text));
			}
			return res;
		}

		Property ParseProperty(string text)
		{
			var prop = new Property { Text = text };
			// A quoted name is required before each property, though PRISM also reads properties
			// that have no name.
			Str();
			Expect(":");
			var op = Ident();
			if (op == "R")
			{
				Expect("{");
				prop.Reward = Str();
				Expect("}");
				op = "R" + Ident();
			}
			// Only reachability with F under these four operators is supported, and any other
			// PRISM property fails here.
			if (op != "Pmin" && op != "Pmax" && op != "Rmin" && op != "Rmax") Fail("expected Pmin, Pmax, Rmin or Rmax");
			prop.IsReward = op[0] == 'R';
			prop.Max = op.EndsWith("max");
			Expect("="); Expect("?"); Expect("["); Expect("F");
			prop.Goal = ParseExpr();
			Expect("]");
			if (Peek().Kind != "eof") Fail("expected end of property");
			return prop;
		}
	}
}
