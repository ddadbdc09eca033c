/*
 * Computes minimal or maximal probabilities of reaching target states in a sparse nondeterministic
 * model by value iteration, then picks a choice for each state. IterateBackwards alternates
 * MatrixVectorMultiply with a swap of the two probability vectors until IsUnboundedPreciseEnough
 * accepts two consecutive iterates. ComputeScheduler then uses the converged values to mark
 * optimal choices and to prefer ones that lead toward targets.
 */
namespace Modest.Executables.Prohver
{
	using System;

	using Modest.Executables.Prohver.Utils;

	public class MdpIterator
	{
		private SparseNonDet sparse;
		private bool minProb;
		/// <summary>
		/// Convergence tolerance; ComputeScheduler uses its own fixed 1e-4 instead.
		/// </summary>
		private double precision;
		private Vector<double> unifProbs; // X-Vektor
		private Vector<double> unifProbsPrime; // Y-Vektor
		private Vector<double> result;
		private Vector<uint> scheduler;
		private bool relativeCriteria;


		public MdpIterator(SparseNonDet sparse, double precision, bool minProb, bool relativeCriteria)
		{
			this.sparse = sparse;
			this.precision = precision;
			this.minProb = minProb;
			this.relativeCriteria = relativeCriteria;
			unifProbs = new Vector<double>();
			unifProbsPrime = new Vector<double>();
			result = new Vector<double>();
			scheduler = new Vector<uint>();
		}

		public Vector<double> Iterate()
		{
			unifProbs.Resize(sparse.GetNumStates());
			unifProbsPrime.Resize(sparse.GetNumStates());

			for (uint i = 0; i < unifProbs.Size; i++)
			{
				double initValue = sparse.IsTargetState(i) ? 1d : 0d;
				unifProbs.SetElement(i, initValue);
				unifProbsPrime.SetElement(i, initValue);
			}

			IterateBackwards();
			return result;
		}

		private void IterateBackwards()
		{


			unifProbsPrime.Resize(unifProbs.Size);

			// Compute unbounded reachability probabilities
			result.Resize(unifProbs.Size);

			for (uint i = 0; i < unifProbs.Size; i++)
			{
				// Zeroing this vector makes the first test compare the seeded vector with zeros,
				// so a model with a target state runs at least one multiplication when precision
				// is at most 1.
				unifProbsPrime.SetElement(i, 0.0);
			}

			while (!IsUnboundedPreciseEnough())
			{
				MatrixVectorMultiply();
				// After the swap unifProbs holds the new iterate and unifProbsPrime the previous
				// one, which the next test compares against.
				unifProbs.Swap(ref unifProbsPrime);
			}


			result = unifProbs;


			ComputeScheduler();

		}

		private bool IsUnboundedPreciseEnough()
		{
			for (uint i = 0; i < unifProbs.Size; i++)
			{
				if (relativeCriteria)
				{
					// Divides by the previous value: 0.5 then 0.55 gives 0.1. Both 0 gives NaN,
					// which compares false and passes. A previous 0 with a new nonzero value gives
					// infinity and fails.
					if ((Math.Abs(unifProbsPrime.GetElement(i) - unifProbs.GetElement(i))/unifProbsPrime.GetElement(i)) > precision)
					{
						return false;
					}
				}
				else
				{
					// compare absolute values of probabilities
					if (Math.Abs(unifProbs.GetElement(i) - unifProbsPrime.GetElement(i)) >= precision)
					{
						return false;
					}
				}
			}
			return true;
		}

		private void MatrixVectorMultiply()
		{
			for (uint state = 0; state < sparse.GetNumStates(); state++)
			{
				// 1 and 0 are the neutral starting values for a minimum and a maximum over choice
				// values in [0, 1].
				unifProbsPrime.SetElement(state, minProb ? 1.0 : 0.0); // max or min

				uint stateBegin = sparse.GetStateBegin(state);
				uint stateEnd = sparse.GetStateEnd(state);

				for (uint choice = stateBegin; choice < stateEnd; choice++)
				{
					double tmp = 0.0;
					uint choiceBegin = sparse.GetChoiceBegin(choice);
					uint choiceEnd = sparse.GetChoiceEnd(choice);

					for (uint succEntry = choiceBegin; succEntry < choiceEnd; succEntry++)
					{
						uint succState = sparse.GetSuccState(succEntry);
						double succProb = sparse.GetSuccProb(succEntry);
						tmp += succProb * unifProbs.GetElement(succState);
					}

					// Example: choice A sends 0.5 to a state at 1 and 0.5 to one at 0, giving 0.5;
					// choice B sends 1.0 to the state at 0, giving 0; max keeps 0.5, min keeps 0.
					if (minProb)
					{
						unifProbsPrime.SetElement(state, Math.Min(unifProbsPrime.GetElement(state), tmp));
					}
					else
					{
						unifProbsPrime.SetElement(state, Math.Max(unifProbsPrime.GetElement(state), tmp));
					}
				}

				// Targets are pinned to 1 whatever their choices give; the choiceless reset
				// matters for min, where the starting 1 would otherwise remain.
				if (sparse.IsTargetState(state))
				{
					unifProbsPrime.SetElement(state, 1.0);
				}
				else if (stateBegin == stateEnd)
				{
					// State has no choices he will never reach target
					unifProbsPrime.SetElement(state, 0.0);
				}
			}
		}

		private void ComputeScheduler()
		{
			scheduler.Assign(sparse.GetNumStates(), uint.MaxValue);
			for (uint state = 0; state < sparse.GetNumStates(); state++)
			{
				uint stateBegin = sparse.GetStateBegin(state);
				// The default is the state's first choice; for a state without choices stateBegin
				// equals stateEnd and names none of its own choices.
				scheduler.SetElement(state, stateBegin);
			}

			DynamicBitset s;
			DynamicBitset stateHasScheduler = new DynamicBitset(sparse.GetStateEnd(sparse.GetNumStates() - 1));
			for (uint state = 0; state < sparse.GetNumStates(); state++)
			{
				uint stateBegin = sparse.GetStateBegin(state);
				uint stateEnd = sparse.GetStateEnd(state);

				for (uint choice = stateBegin; choice < stateEnd; choice++)
				{
					double tmp = 0.0;
					uint choiceBegin = sparse.GetChoiceBegin(choice);
					uint choiceEnd = sparse.GetChoiceEnd(choice);

					for (uint succEntry = choiceBegin; succEntry < choiceEnd; succEntry++)
					{
						uint succState = sparse.GetSuccState(succEntry);
						double succProb = sparse.GetSuccProb(succEntry);
						tmp += succProb * result.GetElement(succState);
					}

					// A choice whose value lies within 1e-4 of the state's result is optimal. The
					// fixed tolerance is independent of precision. A state whose default choice is
					// not optimal takes its first optimal one.
					if (Math.Abs(tmp - result.GetElement(state)) < 0.0001)
					{
						// Found a scheduler
						stateHasScheduler.SetBit(choice, true);
						// Example: choices 4, 5 and 6 with 5 and 6 optimal; at 5 bit 4 is unset so
						// 5 is stored, at 6 bit 5 is set so 5 stays.
						if (!stateHasScheduler.IsSet(scheduler.GetElement(state)))
						{
							scheduler.SetElement(state, choice);
						}
					}
				}
			}


			// s collects states known to reach a target through the chosen choices, starting with
			// the targets themselves.
			s = new DynamicBitset(sparse.GetNumStates());
			for (uint state = 0; state < sparse.GetNumStates(); state++)
			{
				if (sparse.IsTargetState(state))
				{
					s.SetBit(state, true);
				}
			}


			bool progress;
			// Generate Scheduler
			do
			{
				progress = false;
				// A self-loop's value equals its state's, so it is marked optimal yet moves
				// nothing toward a target; each pass adds only states whose optimal choice has a
				// successor in s, fixing that choice, and passes repeat until no state joins.
				for (uint state = 0; state < sparse.GetNumStates(); state++)
				{
					if (s.IsSet(state) == false)
					{
						uint stateBegin = sparse.GetStateBegin(state);
						uint stateEnd = sparse.GetStateEnd(state);
						for (uint choice = stateBegin; choice < stateEnd; choice++)
						{
							// Go though states to find out if we can reach the target states
							if (stateHasScheduler.IsSet(choice))
							{
								uint choiceBegin = sparse.GetChoiceBegin(choice);
								uint choiceEnd = sparse.GetChoiceEnd(choice);
								for (uint choiceEntry = choiceBegin; choiceEntry < choiceEnd; choiceEntry++)
								{
									uint succState = sparse.GetSuccState(choiceEntry);
									if (s.IsSet(succState))
									{
										s.SetBit(state, true);
										progress = true;
										scheduler.SetElement(state, choice);
										break;
									}
								}

								// Stop at the first optimal choice that reached s; states that
								// never join keep the choice from the previous loop.
								if (s.IsSet(state))
								{
									break;
								}
							}
						}
					}
				}
			} while (progress);
		}
	}

}
