/*
 * Holds a nondeterministic probabilistic transition structure in compressed sparse form. rows[s]
 * indexes into choices, and choices[c] indexes into cols and nonZeros, each with a leading 0.
 * Build it by calling AddTransition for each successor, FinishChoice after each choice and
 * FinishState after each state. For example, state 0 with choices {1:0.5, 2:0.5} and {0:1.0} gives
 * cols [1,2,0], choices [0,2,3] and rows [0,2].
 */
using Modest.Executables.Prohver.Utils;

namespace Modest.Executables.Prohver
{
    public class SparseNonDet
    {
        private Vector<double> nonZeros;
        private Vector<uint> cols;
        private Vector<uint> rows;
        private Vector<uint> choices;
        private Vector<uint> init;
        /// <summary>
        /// Created by ReserveRowsMem with numStates bits.
        /// </summary>
        private DynamicBitset targetStates;   //if states are target states


        public SparseNonDet(uint numStates, uint numP2Choices, uint numCols)
        {
            nonZeros = new Vector<double>();
            cols = new Vector<uint>();
            rows = new Vector<uint>();
            choices = new Vector<uint>();
            init = new Vector<uint>();

            // position 0
            choices.PushBack(0);
            rows.PushBack(0);

            ReserveRowsMem(numStates);
            ReserveChoicesMem(numP2Choices);
            ReserveColsMem(numCols);
        }

        public SparseNonDet()
        {

            nonZeros = new Vector<double>();
            cols = new Vector<uint>();
            rows = new Vector<uint>();
            choices = new Vector<uint>();
            init = new Vector<uint>();

            // position 0
            choices.PushBack(0);
            rows.PushBack(0);

        }

        /// <summary>
        /// Subtracting one skips the leading 0 in choices, so the pushed value equals the number of
        /// choices finished so far.
        /// </summary>
        public void FinishState()
        {
            // start position of next state (= end position of current state)
            rows.PushBack(choices.Size - 1u);

        }
        public void FinishChoice()
        {
            // start position of next choice (= end position of current choice)
            choices.PushBack(cols.Size);
        }
        public Vector<uint> GetInit()
        {
            return init;
        }
        // number of ...
        public uint GetNumStates()
        {
            // The leading 0 in rows means a row count of n+1 describes n states.
            return rows.Size-1;
        }
        /// <summary>
        /// succ is a position in cols/nonZeros, taken from the range GetChoiceBegin(c) to
        /// GetChoiceEnd(c).
        /// </summary>
        public uint GetSuccState(uint succ)
        {
            return cols.GetElement(succ);
        }

        public double GetSuccProb(uint succ)
        {
            return nonZeros.GetElement(succ);
        }

        public uint GetStateBegin(uint state)
        {
            return rows.GetElement(state);
        }
        public uint GetStateEnd(uint state)
        {
            return rows.GetElement(state + 1);
        }
        public uint GetChoiceBegin(uint choice)
        {
            return choices.GetElement(choice);
        }
        public uint GetChoiceEnd(uint choice)
        {
            return choices.GetElement(choice + 1);
        }

        public void AddTransition(uint to, double rate)
        {
            cols.PushBack(to);
            nonZeros.PushBack(rate);
        }

        public void AddInit(uint initialState)
        {
            init.PushBack(initialState);
        }

        public void SetTargetState(uint state, bool target)
        {

            targetStates.SetBit(state, target);
        }

        public bool IsTargetState(uint state)
        {
            return targetStates.IsSet(state);
        }


        public void ReserveRowsMem(uint numStates)
        {
            // Replaces the bitset, so any target marks set before this call are lost.
            targetStates = new DynamicBitset(numStates);
            rows.Reserve(numStates);
        }
        public void ReserveChoicesMem(uint numChoices)
        {
            choices.Reserve(numChoices);
        }
        public void ReserveColsMem(uint numCols)
        {
            cols.Reserve(numCols);
            nonZeros.Reserve(numCols);
        }

    }
}
