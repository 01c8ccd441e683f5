/*
 * Two conversions that change the network's shape. FlattenConversion explores reachable location
 * tuples breadth first and builds one product automaton. Its edges are moves of a single automaton
 * or synchronised moves of every automaton that uses a shared label. EncodeLocationsConversion
 * turns each automaton with two or more locations into a single-location automaton, which tracks
 * its former location in an int variable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Modest.Expressions;
using Modest.Modularity;
using static Modest.Automaton.NetworkRewriting;

namespace Modest.Automaton
{
	/// <summary>
	/// Turns the network into one automaton over the reachable tuples of locations.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class FlattenConversion : NetworkConversion
	{
		/// <summary>Creates the conversion.</summary>
		public FlattenConversion() : base("{44BFD4AE-505E-4C93-AB6C-F74C6301C1E7}", "Flatten network") { }

		protected override AutomataNetwork Convert(AutomataNetwork n, ComponentErrorHandler error)
		{
			var automata = n.AutomataComposition.ToArray();
			// For each visible label, this holds the indices of the automata whose edges use it.
			var users = automata.SelectMany((a, i) => Labels(new[] { a }).Select(l => (l, i))).ToLookup(x => x.l, x => x.i);
			var locations = new Dictionary<string, Location>();
			var queue = new Queue<Location[]>();
			var edges = new List<Edge>();
			Location Get(Location[] tuple)
			{
				// Tuples are keyed by location indices, such as "0,2". A new tuple gets a location
				// named by joining its names with _, with the conjunction of the invariants, and
				// is queued for exploration.
				var key = string.Join(",", tuple.Select((l, i) => Array.IndexOf(automata[i].Locations, l)));
				if (!locations.TryGetValue(key, out var location))
				{
					locations[key] = location = new Location(string.Join("_", tuple.Select(l => l.Name)), tuple.Select(l => l.Invariant).Aggregate((Expression)null, And));
					queue.Enqueue(tuple);
				}
				return location;
			}
			var initial = Get(automata.Select(a => a.InitialLocation).ToArray());
			while (queue.Count > 0)
			{
				var tuple = queue.Dequeue();
				var source = Get(tuple);
				IEnumerable<(int i, Edge e)> From(int i, EdgeLabel label) => automata[i].Edges.Where(e => e.Source == tuple[i] && (label == null || e.Label.Equals(label))).Select(e => (i, e));
				// A silent edge, or one whose label only this automaton uses, moves alone. A
				// shared label needs one edge from every user, so if any user has no such edge
				// here, the product is empty and the label blocks.
				var moves = automata.SelectMany((a, i) => From(i, null).Where(m => m.e.Label.IsSilent || users[m.e.Label].Count() == 1).Select(m => new[] { m }))
					.Concat(users.Where(g => g.Count() > 1).SelectMany(g => Product(g.Select(i => From(i, g.Key)))));
				foreach (var move in moves.ToArray())
					edges.Add(new Edge(source, move[0].e.Label, move.Select(m => m.e.Guard).Aggregate((Expression)null, And),
						Product(move.Select(m => m.e.Branches.Select(b => (m.i, b)))).Select(branches =>
						{
							var target = (Location[])tuple.Clone();
							foreach (var (i, b) in branches)
								target[i] = b.Target;
							// Branches combine as the product of the chosen branches:
							// probabilities multiply and fold, so 0.5 and 0.4 give 0.2,
							// assignments are concatenated, and only the participating automata
							// change location.
							return new Branch(branches.Select(x => x.b.Probability).Aggregate((p, q) => new Multiplication(p, q, null).Fold()),
								branches.SelectMany(x => x.b.Assignments).ToArray(), Get(target));
						}).ToArray()));
			}
			return n.With(new[] { new Automaton(string.Join("_", automata.Select(a => a.Name)), locations.Values.ToArray(), initial,
				automata.SelectMany(a => a.Variables).ToArray(), automata.SelectMany(a => a.InitialValues).ToArray(), edges.ToArray()) });
		}
	}

	/// <summary>
	/// Encodes the location of each automaton with several in a bounded int variable, leaving one location.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class EncodeLocationsConversion : NetworkConversion
	{
		/// <summary>Creates the conversion.</summary>
		public EncodeLocationsConversion() : base("{9DC5DBF0-56BD-4F2E-B765-1BF3B2E25C2E}", "Encode locations") { }

		protected override AutomataNetwork Convert(AutomataNetwork n, ComponentErrorHandler error) => n.With(n.AutomataComposition.Select(Encode).ToArray());

		static Automaton Encode(Automaton a)
		{
			if (a.Locations.Length < 2)
				return a;
			// Values 0 to count-1 index a.Locations, so three locations give the range [0, 2].
			var v = new VariableSymbol(a.Name + "_location", new IntType(Num(0), Num(a.Locations.Length - 1)), VariableSymbolTag.LocalVariable, null);
			NumericValue Index(Location l) => Num(Array.IndexOf(a.Locations, l));
			Expression At(Location l) => new Equal(Ref(v), Index(l), null);
			// Each old invariant applies only while the variable points at its location, through v
			// == i implying the invariant.
			var only = new Location("l", a.Locations.Where(l => l.Invariant != null).Select(l => (Expression)new Implication(At(l), l.Invariant, null)).Aggregate((Expression)null, And));
			// Every edge is guarded by its source index, and each branch also assigns the target
			// index.
			return new Automaton(a.Name, new[] { only }, only, a.Variables.Append(v).ToArray(), a.InitialValues.Append(Index(a.InitialLocation)).ToArray(),
				a.Edges.Select(e => new Edge(only, e.Label, And(At(e.Source), e.Guard),
					e.Branches.Select(b => new Branch(b.Probability, b.Assignments.Append(new Assignment(v, Index(b.Target))).ToArray(), only)).ToArray())).ToArray());
		}
	}
}
