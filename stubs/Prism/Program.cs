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
			// The banner is fixed text with a fixed version number, unlike PRISM, which prints its
			// own version and further details of the run such as the command line.
			Console.WriteLine("PRISM\n=====\n\nVersion: 4.8\n");
			string modelFile = null, propFile = null;
			bool fixdl = false;
			var consts = new Dictionary<string, string>();
			// Any other option starting with - is ignored, as is the value given to -ptamethod,
			// whereas PRISM rejects an unknown switch. Also, -const takes only single values, not
			// the ranges PRISM accepts.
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
			Console.WriteLine($"Parsing model file \"{modelFile}\"...\n");
			var model = new Parser(ReadFile(modelFile), modelFile).ParseModel(consts);
			Console.WriteLine($"Parsing properties file \"{propFile}\"...\n");
			var props = Parser.ParseProperties(ReadFile(propFile), propFile);
			model.Finish(props.Select(p => p.Goal));
			var goals = props.Select(p => p.Goal.Compile(model)).ToList();
			foreach (var p in props.Where(p => p.IsReward)) model.RewardItems(p.Reward);
			Console.WriteLine($"Type:        {(model.IsPta ? "PTA" : "MDP")}\n\nBuilding model...\n");
			var sw = Stopwatch.StartNew();
			model.Build(fixdl);
			Console.WriteLine($"Time for model construction: {sw.Elapsed.TotalSeconds.ToString("0.000", Inv)} seconds.\n");
			// The number of initial states is fixed text, which matches Build because it only ever
			// adds one initial state.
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
				v = double.Parse(v.ToString("G10", Inv), Inv);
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
	internal sealed class Checker
	{
		readonly List<List<Choice>> choices;

		Checker(Model m) => choices = m.Choices;

		static bool Hits(Choice c, bool[] r) => c.Succ.Any(t => r[t]);

		static bool[] Not(bool[] a) => a.Select(b => !b).ToArray();

		/// <summary>Computes the value of a property in the initial state.</summary>
		public static double Check(Model m, Property prop, Func<int[], double> goalF)
		{
			var c = new Checker(m);
			var goal = m.States.Select(s => goalF(s) != 0).ToArray();
			if (!prop.IsReward)
			{
				var zero = Not(c.Reach(goal, null, Hits, prop.Max));
				var one = prop.Max ? c.Prob1E(goal) : c.Prob1A(goal);
				return c.Iterate(prop.Max, one.Select(b => b ? 1.0 : 0).ToArray(), s => one[s] || zero[s], (s, j) => 0, k => true);
			}
			var pick = new Choice[goal.Length];
			var ok = prop.Max ? c.Prob1A(goal) : c.Prob1E(goal, pick);
			var items = m.RewardItems(prop.Reward).Select(i => (i.Action, G: i.Guard.Compile(m), V: i.Value.Compile(m))).ToList();
			var rew = m.States.Select((s, k) => c.choices[k].Select(h => items.Where(i => i.Action == h.Label && i.G(s) != 0).Sum(i => i.V(s))).ToArray()).ToArray();
			var x = goal.Select((g, s) => g || ok[s] ? 0 : double.PositiveInfinity).ToArray();
			// Rmin iterates from above, from the value of the scheduler that Prob1E's picks give, which reaches the goal.
			if (!prop.Max)
				c.Iterate(false, x, s => goal[s] || !ok[s], (s, j) => rew[s][j], new HashSet<Choice>(pick).Contains);
			return c.Iterate(prop.Max, x, s => goal[s] || !ok[s], (s, j) => rew[s][j], k => k.Succ.All(t => ok[t]));
		}

		bool[] Reach(bool[] init, bool[] within, Func<Choice, bool[], bool> step, bool exists, Choice[] pick = null)
		{
			var r = (bool[])init.Clone();
			for (bool changed = true; changed;)
			{
				changed = false;
				for (int s = r.Length - 1; s >= 0; s--)
				{
					var c = !r[s] && (within == null || within[s]) ? choices[s].FirstOrDefault(c => step(c, r)) : null;
					if (c != null && (exists || choices[s].All(c => step(c, r))))
					{
						r[s] = changed = true;
						if (pick != null)
							pick[s] = c;
					}
				}
			}
			return r;
		}

		bool[] Prob1A(bool[] goal) => Not(Reach(Not(Reach(goal, null, Hits, false)), Not(goal), Hits, true));

		/// <summary>The states that some scheduler takes to the goal with probability 1; pick gets one choice of such a scheduler per state.</summary>
		bool[] Prob1E(bool[] goal, Choice[] pick = null)
		{
			for (var u = Enumerable.Repeat(true, goal.Length).ToArray(); ;)
			{
				var r = Reach(goal, u, (c, rr) => c.Succ.All(t => u[t]) && Hits(c, rr), true, pick);
				if (r.SequenceEqual(u)) return u;
				u = r;
			}
		}

		double Iterate(bool max, double[] x, Func<int, bool> fix, Func<int, int, double> rew, Func<Choice, bool> allowed)
		{
			var use = choices.Select((l, s) => l.Select(c => !fix(s) && allowed(c)).ToArray()).ToArray();
			// Iteration stops silently after 100000 sweeps even if values are still changing,
			// whereas PRISM reports an error when value iteration does not converge.
			for (int it = 0; it < 100000; it++)
			{
				double diff = 0;
				for (int s = x.Length - 1; s >= 0; s--)
				{
					double best = double.NaN;
					for (int j = 0; j < choices[s].Count; j++)
					{
						var c = choices[s][j];
						if (!use[s][j]) continue;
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
			return x[0];
		}
	}
}
