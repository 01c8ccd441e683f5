// Stands in for the PRISM model checker: a small working replacement used because PRISM itself is not available here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Modest.Stubs.Prism
{
	/// <summary>An error reported to the caller as an "Error:" line.</summary>
	public sealed class PrismException : Exception
	{
		/// <summary>Creates an error with the given message.</summary>
		public PrismException(string message) : base(message) { }
	}

	/// <summary>Command-line entry point.</summary>
	public static class Program
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		/// <summary>Runs the tool; returns 0 on success and 1 on any error.</summary>
		public static int Main(string[] args)
		{
			Console.SetError(TextWriter.Null);
			try
			{
				Run(args);
				return 0;
			}
			catch (Exception e)
			{
				var msg = e is PrismException ? e.Message : e.GetType().Name + ": " + e.Message;
				Console.WriteLine("Error: " + msg.Replace('\n', ' ').TrimEnd('.', ' ') + ".");
				return 1;
			}
		}

		static void Run(string[] args)
		{
			Console.WriteLine("PRISM\n=====\n\nVersion: 4.8\n");
			Console.WriteLine("Command line: prism " + string.Join(" ", args) + "\n");
			string modelFile = null, propFile = null;
			bool fixdl = false;
			var consts = new Dictionary<string, string>();
			for (int i = 0; i < args.Length; i++)
			{
				var a = args[i];
				if (a == "-fixdl") fixdl = true;
				else if (a == "-const" && i + 1 < args.Length)
				{
					foreach (var kv in args[++i].Split(',').Select(x => x.Split('=', 2)).Where(x => x.Length == 2))
						consts[kv[0].Trim()] = kv[1].Trim();
				}
				else if (a == "-ptamethod") i++;
				else if (a.StartsWith("-")) { }
				else if (modelFile == null) modelFile = a;
				else propFile ??= a;
			}
			if (modelFile == null) throw new PrismException("No model file specified");
			Console.WriteLine($"Parsing model file \"{modelFile}\"...\n");
			var model = new Parser(ReadFile(modelFile), modelFile).ParseModel(consts);
			var props = new List<Property>();
			if (propFile != null)
			{
				Console.WriteLine($"Parsing properties file \"{propFile}\"...\n");
				props = Parser.ParseProperties(ReadFile(propFile), propFile);
			}
			Console.WriteLine($"{props.Count} propert{(props.Count == 1 ? "y" : "ies")}:");
			for (int i = 0; i < props.Count; i++) Console.WriteLine($"({i + 1}) {props[i].Text}");
			model.Finish(props.Select(p => p.Goal));
			var goals = props.Select(p => p.Goal.Compile(model)).ToList();
			foreach (var p in props.Where(p => p.IsReward)) model.RewardItems(p.Reward);
			Console.WriteLine($"\nType:        {(model.IsPta ? "PTA" : "MDP")}");
			Console.WriteLine("Modules:     " + string.Join(" ", model.Modules.Select(m => m.Name)));
			Console.WriteLine("Variables:   " + string.Join(" ", model.Vars.Select(v => v.Name)) + "\n");
			Console.WriteLine("Building model...\n\nComputing reachable states...\n");
			var sw = Stopwatch.StartNew();
			model.Build(fixdl);
			Console.WriteLine($"Time for model construction: {sw.Elapsed.TotalSeconds.ToString("0.000", Inv)} seconds.\n");
			Console.WriteLine($"States:      {model.States.Count} (1 initial)");
			Console.WriteLine($"Transitions: {model.Choices.Sum(l => l.Sum(c => c.Succ.Count))}");
			Console.WriteLine($"Choices:     {model.Choices.Sum(l => l.Count)}");
			for (int i = 0; i < props.Count; i++)
			{
				Console.WriteLine("\n---------------------------------------------------------------------\n");
				Console.WriteLine("Model checking: " + props[i].Text + "\n");
				sw.Restart();
				double v = Checker.Check(model, props[i], goals[i]);
				Console.WriteLine($"Time for model checking: {sw.Elapsed.TotalSeconds.ToString("0.000", Inv)} seconds.\n");
				if (!double.IsInfinity(v) && !double.IsNaN(v)) v = double.Parse(v.ToString("G10", Inv), Inv);
				Console.WriteLine($"Result: {v.ToString("R", Inv)} (value in the initial state)");
			}
		}

		static string ReadFile(string path)
		{
			if (!File.Exists(path)) throw new PrismException($"File \"{path}\" not found");
			return File.ReadAllText(path);
		}
	}

	/// <summary>Graph precomputations and value iteration on the explored model.</summary>
	internal static class Checker
	{
		/// <summary>Computes the value of a property in the initial state.</summary>
		public static double Check(Model m, Property prop, Func<int[], double> goalF)
		{
			int n = m.States.Count;
			var ch = m.Choices;
			var goal = m.States.Select(s => goalF(s) != 0).ToArray();
			var x = new double[n];
			if (!prop.IsReward)
			{
				var pos = Reach(ch, goal, null, (c, r) => c.Succ.Any(t => r[t]), prop.Max);
				var one = prop.Max ? Prob1E(ch, goal) : Prob1A(ch, goal);
				for (int s = 0; s < n; s++) x[s] = one[s] ? 1 : 0;
				Iterate(ch, prop.Max, x, s => one[s] || !pos[s], (s, j) => 0, c => true);
				return x[0];
			}
			var ok = prop.Max ? Prob1A(ch, goal) : Prob1E(ch, goal);
			var items = m.RewardItems(prop.Reward).Select(i => (i.Action, G: i.Guard.Compile(m), V: i.Value.Compile(m))).ToList();
			var rew = m.States.Select((s, k) => ch[k].Select(c => items.Where(i => i.Action == c.Label && i.G(s) != 0).Sum(i => i.V(s))).ToArray()).ToArray();
			for (int s = 0; s < n; s++) x[s] = goal[s] ? 0 : ok[s] ? 0 : double.PositiveInfinity;
			Iterate(ch, prop.Max, x, s => goal[s] || !ok[s], (s, j) => rew[s][j], c => c.Succ.All(t => ok[t]));
			return x[0];
		}

		/// <summary>Least fixpoint: start from init, add states (within "within") where any (exists) or every (!exists) choice satisfies step.</summary>
		static bool[] Reach(List<List<Choice>> ch, bool[] init, bool[] within, Func<Choice, bool[], bool> step, bool exists)
		{
			var r = (bool[])init.Clone();
			for (bool changed = true; changed;)
			{
				changed = false;
				for (int s = r.Length - 1; s >= 0; s--)
					if (!r[s] && (within == null || within[s]) && (exists ? ch[s].Any(c => step(c, r)) : ch[s].All(c => step(c, r))))
						r[s] = changed = true;
			}
			return r;
		}

		static bool[] Prob1A(List<List<Choice>> ch, bool[] goal)
		{
			var avoid = Reach(ch, goal, null, (c, r) => c.Succ.Any(t => r[t]), false).Select(b => !b).ToArray();
			var bad = Reach(ch, avoid, goal.Select(b => !b).ToArray(), (c, r) => c.Succ.Any(t => r[t]), true);
			return bad.Select(b => !b).ToArray();
		}

		static bool[] Prob1E(List<List<Choice>> ch, bool[] goal)
		{
			var u = Enumerable.Repeat(true, goal.Length).ToArray();
			while (true)
			{
				var uu = u;
				var r = Reach(ch, goal, u, (c, rr) => c.Succ.All(t => uu[t]) && c.Succ.Any(t => rr[t]), true);
				if (r.SequenceEqual(u)) return u;
				u = r;
			}
		}

		static void Iterate(List<List<Choice>> ch, bool max, double[] x, Func<int, bool> fix, Func<int, int, double> rew, Func<Choice, bool> allowed)
		{
			var fixd = Enumerable.Range(0, x.Length).Select(fix).ToArray();
			for (int it = 0; it < 100000; it++)
			{
				double diff = 0;
				for (int s = 0; s < x.Length; s++)
				{
					if (fixd[s]) continue;
					double best = double.NaN;
					for (int j = 0; j < ch[s].Count; j++)
					{
						var c = ch[s][j];
						if (!allowed(c)) continue;
						double v = rew(s, j);
						for (int k = 0; k < c.Succ.Count; k++) v += c.Prob[k] * x[c.Succ[k]];
						if (double.IsNaN(best) || (max ? v > best : v < best)) best = v;
					}
					if (double.IsNaN(best)) continue;
					diff = Math.Max(diff, Math.Abs(best - x[s]));
					x[s] = best;
				}
				if (diff < 1e-10) break;
			}
		}
	}
}
