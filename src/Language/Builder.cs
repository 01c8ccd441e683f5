/*
 * Turns the parsed process bodies into one automaton per top-level call and composes these
 * automata in parallel. Each automaton is compiled afresh. Entry hands out one node per process
 * and queues its body. Compile lays statements out as nodes joined by edges or links, and Resolve
 * folds linked nodes into the nodes that link to them. A breadth-first walk from the entry then
 * numbers the reachable nodes as locations l0, l1 and so on. Calls and do loops become links
 * rather than tau edges, so they take no step of their own.
 */
using System.Collections.Generic;
using System.Linq;
using Modest.Automaton;
using Modest.Expressions;
using Modest.Graphs;
using Pta = Modest.Automaton.Automaton;

namespace Modest.Language
{
	/// <summary>Builds the automata network from what the parser read.</summary>
	sealed partial class ModestReader
	{
		/// <summary>
		/// A location under construction; edges point at nodes until Automaton numbers them.
		/// </summary>
		sealed class Node
		{
			public Expression Invariant;
			public readonly List<(EdgeLabel Label, Expression Guard, List<(Expression P, Assignment[] A, Node T)> Branches)> Edges = new();
			/// <summary>Nodes whose first edges (under the guard) and invariant stand here too: a call or a do takes no step of its own.</summary>
			public readonly List<(Node Target, Expression Guard, SourceLocation At)> Links = new();
		}

		/// <summary>
		/// State for one automaton, reset by Automaton: each process's entry node, and the
		/// processes whose bodies still await compiling.
		/// </summary>
		Dictionary<string, Node> entries;
		Queue<string> pending;

		AutomataNetwork Build()
		{
			var names = new Dictionary<string, int>();
			var used = new HashSet<EdgeLabel>();
			Composition<Pta, EdgeLabel> composition = null;
			foreach (var call in top)
			{
				var automaton = Automaton(call.Name, names);
				var labels = automaton.Edges.Select(e => e.Label).Where(l => !l.IsSilent).ToHashSet();
				var leaf = new LeafComponent<Pta, EdgeLabel>(automaton);
				// The first automaton is the leaf itself. Each later one is composed with
				// everything before it, synchronising on the declared actions that both it and
				// some earlier automaton use.
				composition = composition == null ? leaf : new ParallelComposition<Pta, EdgeLabel>(composition, leaf, actions.Where(a => used.Contains(a) && labels.Contains(a)).ToArray());
				used.UnionWith(labels);
			}
			// Resolve may report a cycle during building, so the failure flag is checked again
			// here.
			return failed ? null : new AutomataNetwork(composition, actions.ToArray(), constants.ToArray(), variables.ToArray(), initialValues.ToArray(), new object[0], new object[0], properties.ToArray(), new SourceLocation(file, 1, 1));
		}

		Pta Automaton(string process, Dictionary<string, int> names)
		{
			entries = new();
			pending = new();
			// order serves both as the breadth-first queue and as the final location order, so the
			// process entry is always l0.
			var order = new List<Node> { Entry(process) };
			// Compiling a body can call Entry for further processes, which queues them, so the
			// loop ends only once every process reachable by calls is compiled.
			while (pending.Count > 0)
			{
				var p = pending.Dequeue();
				// A body continues into a fresh node without edges, so reaching its end leaves no
				// further step.
				Compile(processes[p], entries[p], false, new Node(), null, null);
			}
			var index = new Dictionary<Node, int> { [order[0]] = 0 };
			// Links are resolved before a node's edges are read, so targets reached through copied
			// edges get numbers too; nodes reached only by links never become locations.
			for (int i = 0; i < order.Count; i++)
			{
				Resolve(order[i], new HashSet<Node>());
				foreach (var branch in order[i].Edges.SelectMany(e => e.Branches))
					if (index.TryAdd(branch.T, order.Count))
						order.Add(branch.T);
			}
			var locations = order.Select((n, i) => new Location("l" + i, n.Invariant)).ToArray();
			var edges = order.SelectMany((n, i) => n.Edges.Select(e => new Edge(locations[i], e.Label, e.Guard,
				e.Branches.Select(b => new Branch(b.P, b.A, locations[index[b.T]])).ToArray()))).ToArray();
			// Repeated calls of one process get distinct automaton names: P, then P_2, then P_3.
			int count = names[process] = names.GetValueOrDefault(process) + 1;
			return new Pta(count == 1 ? process : process + "_" + count, locations, locations[0], new VariableSymbol[0], new Expression[0], edges);
		}

		/// <summary>
		/// A process's node is created and queued on its first request only, so its body is
		/// compiled once per automaton however often it is called.
		/// </summary>
		Node Entry(string process)
		{
			if (!entries.TryGetValue(process, out var entry))
			{
				entries[process] = entry = new Node();
				pending.Enqueue(process);
			}
			return entry;
		}

		/// <summary>Adds the statement's edges so that it begins in start (a new node if null; shared: other alternatives begin there too) and continues to next; returns where it begins.</summary>
		Node Compile(Stmt s, Node start, bool shared, Node next, Expression guard, Node exit)
		{
			switch (s.Kind)
			{
				case Kind.Seq:
					// Items are compiled back to front so each one knows where its successor
					// begins; only the first item gets the caller's start, sharing flag and guard.
					for (int i = s.Items.Count - 1; i > 0; i--)
						next = Compile(s.Items[i], null, false, next, null, exit);
					// An empty sequence continues straight to next, through a tau edge only if a
					// start node or a guard requires one.
					return s.Items.Count == 0 ? Jump(start, next, guard) : Compile(s.Items[0], start, shared, next, guard, exit);
				case Kind.Call:
					return Jump(start, Entry(s.Name), guard, s.Location);
				case Kind.Break:
					// break continues at exit, the node that follows the innermost do.
					return Jump(start, exit, guard);
				case Kind.Stop:
					// stop is a node with no edges.
					return start ?? new Node();
				case Kind.When:
					// The when condition is conjoined with any outer guard and ends up on the
					// first edge the inner statement adds.
					return Compile(s.Items[0], start, shared, next, And(guard, s.Expr), exit);
				case Kind.Invariant:
					start ??= new Node();
					start.Invariant = And(start.Invariant, s.Expr);
					return Compile(s.Items[0], start, shared, next, guard, exit);
				// Every alternative begins in the same node, hence compiled as shared.
				case Kind.Alt:
					start ??= new Node();
					foreach (var item in s.Items)
						Compile(item, start, true, next, guard, exit);
					return start;
				case Kind.Do:
					// The loop head reuses start only when no guard applies and start is not
					// shared. Otherwise looping back would re-enable the other alternatives'
					// edges, or the entry guard would be lost. In those cases a separate head is
					// reached through a guarded link. Each body returns to the head, and break
					// leaves to next.
					var loop = guard == null && !shared ? start ?? new Node() : new Node();
					foreach (var item in s.Items)
						Compile(item, loop, true, loop, null, next);
					return loop == start ? start : Jump(start, loop, guard, s.Location);
				default:
					start ??= new Node();
					var branches = new List<(Expression, Assignment[], Node)>();
					if (s.Items.Count == 0)
						branches.Add((new NumericValue(1, s.Location), s.Assigns.ToArray(), next));
					// Weights that are all literal are normalised now, so 1 and 3 give 0.25 and
					// 0.75; otherwise each weight is divided by the symbolic sum of all weights.
					var weights = s.Items.Select(b => b.Expr).ToArray();
					var sum = weights.All(w => w is NumericValue) ? null : weights.Aggregate((a, b) => new Addition(a, b, b.Location));
					double total = weights.Sum(w => (w as NumericValue)?.Value ?? 0);
					// Each branch applies the action's assignments before its own, then continues
					// where its statement sequence begins, or at next if the branch has none.
					foreach (var b in s.Items)
						branches.Add((sum == null ? new NumericValue(((NumericValue)b.Expr).Value / total, b.Expr.Location) : new Division(b.Expr, sum, b.Expr.Location),
							s.Assigns.Concat(b.Assigns).ToArray(), Compile(b, null, false, next, null, exit)));
					// A name matching no declared action, tau included, gives a silent edge; a
					// missing guard becomes true.
					start.Edges.Add((actions.FirstOrDefault(a => a.Name == s.Name) ?? EdgeLabel.Silent, guard ?? new BooleanValue(true, s.Location), branches));
					return start;
			}
		}

		/// <summary>Continues from start to target: by a tau edge, or, given the location of a call or do, by a link.</summary>
		Node Jump(Node start, Node target, Expression guard, SourceLocation link = null)
		{
			// With neither a start node nor a guard, nothing needs building, so the caller simply
			// continues at target.
			if (start == null && guard == null)
				return target;
			start ??= new Node();
			if (link != null)
				start.Links.Add((target, guard, link));
			else
				start.Edges.Add((EdgeLabel.Silent, guard ?? new BooleanValue(true, null), new() { (new NumericValue(1, null), new Assignment[0], target) }));
			return start;
		}

		/// <summary>Gives the node the edges and invariants of the nodes it links to; reports a cycle of links at its call.</summary>
		void Resolve(Node node, HashSet<Node> open)
		{
			// open holds the nodes on the current resolution path; meeting one again means links
			// form a circle with no action between them.
			open.Add(node);
			foreach (var (target, guard, at) in node.Links)
			{
				if (open.Contains(target))
				{
					Error(at, "cycle of process calls without an action");
					continue;
				}
				// Targets are resolved first, so the edges copied from them already include
				// whatever they link to.
				Resolve(target, open);
				node.Invariant = NetworkRewriting.And(node.Invariant, target.Invariant);
				node.Edges.AddRange(target.Edges.Select(e => (e.Label, NetworkRewriting.And(guard, e.Guard), e.Branches)));
			}
			// Clearing the links makes later visits cheap and keeps edges from being copied in
			// twice.
			node.Links.Clear();
			open.Remove(node);
		}

		static Expression And(Expression left, Expression right) => left == null ? right : new BooleanAnd(left, right, right.Location);
	}
}
