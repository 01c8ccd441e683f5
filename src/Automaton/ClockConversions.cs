/*
 * Two conversions on clocks. DigitalClocksConversion rejects strict clock comparisons and clocks
 * without a known maximum, and reports all of them before returning null. Otherwise each clock
 * becomes an int bounded by its maximum plus one, and automata that own clocks or have invariants
 * get tick self-loops that synchronise on a shared label. PtaClockCheckConversion returns the
 * network unchanged, or null after reporting clocks used other than in comparisons with, or resets
 * to, integer constants.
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
	/// Replaces clocks by bounded int variables that synchronised tick edges advance (digital clocks).
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class DigitalClocksConversion : NetworkConversion
	{
		static readonly EdgeLabel tick = new EdgeLabel("tick");

		/// <summary>Creates the conversion.</summary>
		public DigitalClocksConversion() : base("{874497E4-F535-4EA1-B13E-54B5E59C3F22}", "Digital clocks") { }

		protected override AutomataNetwork Convert(AutomataNetwork n, ComponentErrorHandler error)
		{
			var strict = n.Expressions().SelectMany(e => e.Descendants())
				.Where(x => (x is LessThan || x is GreaterThan || x is NotEqual) && x.Refers(s => s.IsClock)).ToArray();
			foreach (var x in strict)
				Fail(error, "Digital clocks need closed clock constraints, but " + x + " compares a clock strictly.", x.Location ?? n.Location);
			// A null maximum means the clock's largest compared constant is unknown; the message
			// names the constants found beside that clock.
			var maxima = n.Expressions().GetMaximumClockValues(new Dictionary<VariableSymbol, Expression>());
			foreach (var clock in maxima.Where(m => m.Value == null).Select(m => m.Key))
				Fail(error, "Digital clocks need the largest constant that clock " + clock.Name + " is compared with, which depends on " + string.Join(", ", n.Expressions()
					.SelectMany(e => e.Descendants()).Where(x => x.Operands.Contains(Ref(clock))).SelectMany(x => x.Operands).OfType<VariableReference>()
					.Where(r => r.Symbol.Tag == VariableSymbolTag.Constant).Distinct()) + ".", n.Location);
			if (strict.Length > 0 || maxima.ContainsValue(null))
				return null;
			var automata = n.AutomataComposition.ToList();
			// Global time gets its own automaton with one location and no edges, so it is turned
			// into a counter like any clock.
			if (n.Properties.Any(p => p.NeedsGlobalTime))
			{
				var l = new Location("l", null);
				automata.Add(new Automaton("GlobalTime", new[] { l }, l, new[] { VariableSymbol.GlobalTime }, new Expression[] { Num(0) }, new Edge[0]));
			}
			// The cap is the maximum plus one, folded when numeric: a maximum of 5 gives 6. Clocks
			// absent from the maxima get a cap of 1.
			var clockCaps = n.GlobalVariables.Concat(automata.SelectMany(a => a.Variables)).Where(v => v.IsClock).ToDictionary(c => c, c =>
				maxima.GetValueOrDefault(c, Num(0)) switch { NumericValue m => Num(m.Value + 1), var max => (Expression)new Addition(max, Num(1), null) });
			var symbols = new Dictionary<VariableSymbol, VariableSymbol>();
			// The global-time symbol is retagged local because it now lives in the GlobalTime
			// automaton; symbols maps each old symbol to its new one so the caps can be rekeyed.
			var mapped = n.With(automata).Map(s => clockCaps.TryGetValue(s, out var cap) ? new VariableSymbol(s.Name, new IntType(Num(0), cap),
				s == VariableSymbol.GlobalTime ? VariableSymbolTag.LocalVariable : s.Tag, s.Location) : s, symbols: symbols);
			var caps = clockCaps.ToDictionary(c => symbols[c.Key], c => c.Value);
			automata = mapped.AutomataComposition.ToList();
			// Invariants alone also call for tick edges, since the tick guard is what enforces
			// them.
			var timed = automata.Select(a => a.Variables.Any(caps.ContainsKey) || a.Locations.Any(l => l.Invariant != null)).ToArray();
			// The tick label is added only if some automaton ticks; null keeps the mapped labels.
			return mapped.With(automata.Select((a, i) => timed[i] ? Tick(a, caps) : a).ToArray(), timed.Any(t => t) ? mapped.EdgeLabels.Append(tick).Distinct() : null);
		}

		static Automaton Tick(Automaton a, Dictionary<VariableSymbol, Expression> caps)
		{
			var clocks = a.Variables.Where(caps.ContainsKey).ToArray();
			// Invariants are dropped from the copy because tick guards now carry them; locations
			// keep their order, so b.Locations[i] matches a.Locations[i].
			var b = a.Map(s => s, e => e, invariant: l => null);
			// There is one tick self-loop per location and per choice of clocks already at their
			// cap, which makes 2^k edges for k clocks and one edge for none. With caps 6 and 3 for
			// x and y, choosing y capped gives guard x < 6 ∧ y == 3 and increments only x.
			var ticks = a.Locations.Select((l, i) => (l, target: b.Locations[i])).SelectMany(x => Product(clocks.Select(c => new[] { false, true })).Select(capped =>
			{
				var advanced = clocks.Where((c, k) => !capped[k]).ToArray();
				// The invariant, with each clock reference replaced by that reference plus one,
				// must still hold after the tick; And drops a null invariant.
				var guard = clocks.Select((c, k) => capped[k] ? new Equal(Ref(c), caps[c], null) : (Expression)new LessThan(Ref(c), caps[c], null))
					.Append(x.l.Invariant?.Replace(e => e is VariableReference r && caps.ContainsKey(r.Symbol) ? new Addition(r, Num(1), null) : e))
					.Aggregate((Expression)null, And);
				return new Edge(x.target, tick, guard ?? new BooleanValue(true, null),
					new[] { new Branch(Num(1), advanced.Select(c => new Assignment(c, new Addition(Ref(c), Num(1), null))).ToArray(), x.target) });
			}));
			// A reset to a number above a numeric cap is lowered to the cap, so x := 9 with cap 6
			// becomes x := 6.
			var edges = b.Edges.Select(e => new Edge(e.Source, e.Label, e.Guard, e.Branches.Select(br => new Branch(br.Probability, br.Assignments.Select(x =>
				caps.TryGetValue(x.Target, out var cap) && x.Value is NumericValue v && cap is NumericValue m && v.Value > m.Value ? new Assignment(x.Target, cap) : x).ToArray(), br.Target)).ToArray()));
			return new Automaton(b.Name, b.Locations, b.InitialLocation, b.Variables, b.InitialValues, edges.Concat(ticks).ToArray());
		}
	}

	/// <summary>
	/// Checks that clocks are only compared with and reset to integer constants, as PRISM's PTA engines need.
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class PtaClockCheckConversion : NetworkConversion
	{
		/// <summary>Creates the conversion.</summary>
		public PtaClockCheckConversion() : base("{68E38D92-14C1-4774-AEB7-3CEAD9E3822D}", "Check clock constraints") { }

		static bool Integral(Expression e) => e is NumericValue v && Math.Floor(v.Value) == v.Value || e is VariableReference { Symbol: { Tag: VariableSymbolTag.Constant, Type: IntType } };

		protected override AutomataNetwork Convert(AutomataNetwork n, ComponentErrorHandler error)
		{
			var failed = false;
			void Check(bool ok, string message, Expression at)
			{
				if (!ok)
					Fail(error, message, at.Location ?? n.Location);
				failed |= !ok;
			}
			// Each operand is paired with its parent and the root with null. A clock is therefore
			// accepted only as a direct operand of a comparison whose other side is integral, and
			// a bare clock as a whole expression fails.
			foreach (var e in n.Expressions())
				foreach (var (parent, x) in e.Descendants().SelectMany(p => p.Operands.Select(o => (p, o))).Prepend((null, e)))
					if (x is VariableReference r && r.Symbol.IsClock)
						Check(parent is BinaryExpression b && (b is LessThan || b is LessThanOrEqual || b is GreaterThan || b is GreaterThanOrEqual || b is Equal || b is NotEqual)
							&& Integral(b.Left == x ? b.Right : b.Left), "Clock " + r.Symbol.Name + " may only be compared with integer constants.", parent ?? e);
			foreach (var x in n.AutomataComposition.SelectMany(a => a.Edges).SelectMany(e => e.Branches).SelectMany(b => b.Assignments).Where(x => x.Target.IsClock))
				Check(Integral(x.Value), "Clock " + x.Target.Name + " may only be reset to integer constants.", x.Value);
			return failed ? null : n;
		}
	}
}
