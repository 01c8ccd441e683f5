// Stands in for the PRISM model checker: a small working replacement used because PRISM itself is not available here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Modest.Stubs.Prism
{
	/// <summary>A state variable (int, bool or clock).</summary>
	internal sealed class Var
	{
		public string Name;
		public Expr Lo, Hi, Init;
		public bool IsBool, IsClock;
		public int Low, High, InitVal, Index;
	}

	/// <summary>One probabilistic branch of a command.</summary>
	internal sealed class Update
	{
		public Expr Prob;
		public List<(string Name, Expr Value)> Assigns = new();
		public Func<int[], double> P;
		public (Var V, Func<int[], double> F)[] A;
	}

	/// <summary>A guarded command.</summary>
	internal sealed class Command
	{
		public string Module, Action;
		public Expr Guard;
		public Func<int[], double> G;
		public List<Update> Updates = new();
	}

	/// <summary>A module: commands and invariants.</summary>
	internal sealed class Module
	{
		public string Name;
		public List<Command> Commands = new();
		public List<Expr> Invariants = new();
		public HashSet<string> Alphabet;
	}

	/// <summary>A transition reward item [a] guard : value.</summary>
	internal sealed class RewardItem
	{
		public string Action;
		public Expr Guard, Value;
	}

	/// <summary>A choice of a state: label and distribution over successor states.</summary>
	internal sealed class Choice
	{
		public string Label;
		public List<int> Succ = new();
		public List<double> Prob = new();
	}

	/// <summary>A parsed model and its explicit state space.</summary>
	internal sealed class Model
	{
		public bool IsPta;
		public Dictionary<string, double> Consts = new();
		public List<Var> Vars = new();
		public Dictionary<string, Var> VarByName = new();
		public List<Module> Modules = new();
		public List<(string Name, List<RewardItem> Items)> Rewards = new();
		public int Cap;
		public List<int[]> States = new();
		public List<List<Choice>> Choices = new();

		/// <summary>Adds a variable to the state vector.</summary>
		public void AddVar(Var v)
		{
			if (VarByName.ContainsKey(v.Name) || Consts.ContainsKey(v.Name)) throw new PrismException($"Duplicate identifier \"{v.Name}\"");
			v.Index = Vars.Count;
			Vars.Add(v);
			VarByName[v.Name] = v;
		}

		/// <summary>Evaluates an expression that must not mention variables.</summary>
		public double EvalConst(Expr e, string what)
		{
			var f = e.Compile(this);
			if (!e.IsConst(this)) throw new PrismException($"Expression for \"{what}\" is not constant");
			return f(null);
		}

		/// <summary>Finds the items of the named reward structure.</summary>
		public List<RewardItem> RewardItems(string name)
		{
			foreach (var r in Rewards) if (r.Name == name) return r.Items;
			throw new PrismException($"Reward structure \"{name}\" is not defined");
		}

		/// <summary>Checks the model, fixes the clock ceiling and compiles all expressions.</summary>
		public void Finish(IEnumerable<Expr> extra)
		{
			if (!IsPta && Vars.Any(v => v.IsClock)) throw new PrismException("Clock variables are only allowed in PTA models");
			var cmds = Modules.SelectMany(m => m.Commands).ToList();
			var exprs = cmds.Select(c => c.Guard).Concat(Modules.SelectMany(m => m.Invariants)).Concat(extra);
			var bounds = new List<double> { 0 };
			foreach (var e in exprs) e.ClockBounds(this, bounds);
			Cap = (int)Math.Ceiling(bounds.Max()) + 1;
			foreach (var v in Vars)
			{
				if (v.IsBool) { v.Low = 0; v.High = 1; }
				else if (v.IsClock) { v.Low = 0; v.High = Cap; }
				else { v.Low = (int)EvalConst(v.Lo, v.Name); v.High = (int)EvalConst(v.Hi, v.Name); }
				v.InitVal = v.Init == null || v.IsClock ? v.Low : (int)Math.Round(EvalConst(v.Init, v.Name));
				if (v.InitVal < v.Low || v.InitVal > v.High) throw new PrismException($"Initial value {v.InitVal} of variable \"{v.Name}\" is out of range [{v.Low}..{v.High}]");
			}
			foreach (var c in cmds)
			{
				c.G = c.Guard.Compile(this);
				foreach (var u in c.Updates)
				{
					u.P = u.Prob.Compile(this);
					u.A = u.Assigns.Select(a => VarByName.TryGetValue(a.Name, out var v) ? (v, a.Value.Compile(this))
						: throw new PrismException($"Unknown variable \"{a.Name}\" in module \"{c.Module}\"")).ToArray();
				}
			}
			foreach (var m in Modules) m.Alphabet = new HashSet<string>(m.Commands.Select(c => c.Action).Where(a => a != ""));
			foreach (var r in Rewards) foreach (var i in r.Items) { i.Guard.Compile(this); i.Value.Compile(this); }
		}

		/// <summary>Formats a state as name=value pairs.</summary>
		public string Show(int[] s) => string.Join(",", Vars.Select(v => v.Name + "=" + (v.IsBool ? (s[v.Index] != 0 ? "true" : "false") : s[v.Index].ToString(CultureInfo.InvariantCulture))));

		sealed class ArrayComparer : IEqualityComparer<int[]>
		{
			public bool Equals(int[] a, int[] b) => a.AsSpan().SequenceEqual(b);
			public int GetHashCode(int[] a) { int h = 17; foreach (var x in a) h = h * 31 + x; return h; }
		}

		/// <summary>Explores the reachable state space breadth-first.</summary>
		public void Build(bool fixdl)
		{
			var index = new Dictionary<int[], int>(new ArrayComparer());
			int Add(int[] s)
			{
				if (index.TryGetValue(s, out var i)) return i;
				index[s] = States.Count;
				States.Add(s);
				return States.Count - 1;
			}
			// Only the single state built from each variable's init value is initial, since the
			// parser has no init...endinit block, which PRISM uses to allow a set of initial
			// states.
			Add(Vars.Select(v => v.InitVal).ToArray());
			var actions = Modules.SelectMany(m => m.Commands.Select(c => c.Action)).Where(a => a != "").Distinct().ToList();
			var invariants = Modules.SelectMany(m => m.Invariants).Select(e => e.Compile(this)).ToList();
			Choice Make(string label, IEnumerable<(double P, int[] T)> dist)
			{
				var ch = new Choice { Label = label };
				foreach (var (pr, t) in dist)
				{
					int j = Add(t), pos = ch.Succ.IndexOf(j);
					if (pos >= 0) ch.Prob[pos] += pr;
					else { ch.Succ.Add(j); ch.Prob.Add(pr); }
				}
				return ch;
			}
			for (int k = 0; k < States.Count; k++)
			{
				var s = States[k];
				var list = new List<Choice>();
				Choices.Add(list);
				foreach (var c in Modules.SelectMany(m => m.Commands))
					if (c.Action == "" && c.G(s) != 0) list.Add(Make("", Branches(new[] { c }, s)));
				foreach (var a in actions)
				{
					var combos = new List<List<Command>> { new List<Command>() };
					foreach (var m in Modules.Where(m => m.Alphabet.Contains(a)))
					{
						var en = m.Commands.Where(c => c.Action == a && c.G(s) != 0).ToList();
						combos = combos.SelectMany(cb => en.Select(c => cb.Append(c).ToList())).ToList();
					}
					foreach (var cb in combos) list.Add(Make(a, Branches(cb, s)));
				}
				// PTA models are explored here with integer clocks: each delay step adds one time
				// unit to every clock, stops at Cap, and is kept only when all invariants hold
				// afterwards. PRISM's default method for PTAs is not this digital-clock
				// construction, and the stub does not read -ptamethod.
				if (IsPta)
				{
					var t = (int[])s.Clone();
					foreach (var v in Vars.Where(v => v.IsClock)) t[v.Index] = Math.Min(t[v.Index] + 1, Cap);
					if (invariants.All(f => f(t) != 0)) list.Add(Make(null, new[] { (1.0, t) }));
				}
				if (list.Count > 0) continue;
				if (!fixdl) throw new PrismException($"Model contains deadlock states (e.g. a state where {Show(s)}); use -fixdl to add self-loops");
				list.Add(Make(null, new[] { (1.0, s) }));
			}
		}

		List<(double, int[])> Branches(IEnumerable<Command> cmds, int[] s)
		{
			var combos = new List<(double P, List<Update> U)> { (1.0, new List<Update>()) };
			foreach (var c in cmds)
			{
				double sum = c.Updates.Sum(u => u.P(s));
				if (Math.Abs(sum - 1) > 1e-6 || c.Updates.Any(u => u.P(s) < 0))
					throw new PrismException($"Invalid probabilities summing to {sum.ToString(CultureInfo.InvariantCulture)} in module \"{c.Module}\" (state {Show(s)})");
				combos = combos.SelectMany(x => c.Updates.Select(u => (x.P * u.P(s), x.U.Append(u).ToList()))).ToList();
			}
			var res = new List<(double, int[])>();
			foreach (var (pr, ups) in combos)
			{
				if (pr <= 0) continue;
				var t = (int[])s.Clone();
				foreach (var (v, f) in ups.SelectMany(u => u.A))
				{
					double val = f(s);
					int iv = v.IsBool ? (val != 0 ? 1 : 0) : (int)Math.Round(val);
					if (v.IsClock) iv = Math.Clamp(iv, 0, Cap);
					else if (iv < v.Low || iv > v.High)
						throw new PrismException($"Value {iv} for variable \"{v.Name}\" is out of range [{v.Low}..{v.High}] (state {Show(s)})");
					t[v.Index] = iv;
				}
				res.Add((pr, t));
			}
			return res;
		}
	}
}
