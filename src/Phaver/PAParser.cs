using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Modest.Executables.Prohver.Utils;

namespace Modest.Executables.Prohver.Phaver
{
        /// <summary>
        /// Parses a probabilistic automaton file with sections INIT, UNSAFE, DISTRIBUTIONS and
        /// TRANSITIONS, in that order, into a SparseNonDet. Transitions must be sorted by source
        /// state, because rows are emitted state by state.
        /// </summary>
        public class PAParser
        {
            class Transition
            {
                public uint source;
                public uint target;
                public uint label;

                public Transition(uint source, uint target, uint label)
                {
                    this.source = source;
                    this.target = target;
                    this.label = label;
                }
            }

            
            /// <summary>
            /// Single shared parser; every Parse call resets all fields through Initializations, so
            /// two parses must not overlap.
            /// </summary>
            private static PAParser instance;
            private StreamReader reader;

            private Vector<uint> inits;                             // contains initial states
            private Vector<uint> targets;                           // contains target states
            private Vector<uint> distrSizes;                        // contains the distribution sizes
            /// <summary>
            /// Each label maps to its insertion index, which indexes label2Dist, label2Number and
            /// label2Prob in parallel. Adding a duplicate label throws from Dictionary.Add.
            /// </summary>
            Dictionary<string, uint> labeling;                  // maps labels to internal indices
            private Vector<uint> label2Dist;                        // contains for each label the distribution ID
            private Vector<uint> label2Number;                      // contains for each label the No. in its distribution
            private Vector<double> label2Prob;                      // contains for each label its distribution probability

            // Structure for calculation of the no. of transitions
            private Vector<Vector<Vector<uint>>> targetSlots;               // contains target state for each distribution
            private Vector<Vector<Vector<double>>> probSlots;               // contains probability for each distribution

            private ArrayList transitions;                      // contains all transitions 
            
            private uint numStates;                               // counter for the total number of states
            private uint numP1Choices;
            private uint numP2Choices;                            // counter for the number of choices in the second layer
            private uint numCols;                                 // counter for the number of columns in the matrix
            private uint numTransitions;                          // counter for the total number of transitions in the matrix

            private SparseNonDet sparse = null;

            /// <summary>
            /// Constructor.
            /// </summary>
            private PAParser()
            {}

            public static PAParser Instance()
            {
                if (instance == null)
                {
                    instance = new PAParser();
                }
                return instance;
            }

            /// <summary>
            /// Parses pa-file.
            /// </summary>
            /// <param name="filename">pa-file name</param>
            /// <returns>Returns created sparse_nondet</returns>
            public SparseNonDet Parse(String filename)
            {
                // The reader opened here is closed once the sections are read or one fails.
                Initializations(filename);

                try
                {
                    // Every section reader expects the section header in line and leaves line on the
                    // first line it did not consume, so the order of these calls must match the file.
                    string line = reader.ReadLine();

                    ReadInitStates(ref line);
                    ReadUnsafeStates(ref line);
                    ReadDistributions(ref line);
                    ReadTransitions(ref line);
                }
                finally
                {
                    reader.Close();
                }


                // gets filled in the parsing steps
                for (uint s = 0; s < inits.Size; s++)
                {
                    // Initial and unsafe states are applied only after the matrix exists, because
                    // sparse is created while the transitions are read.
                    sparse.AddInit(inits.GetElement(s));
                }

                for (uint s = 0; s < targets.Size; s++)
                {
                    sparse.SetTargetState(targets.GetElement(s), true);
                }

                return sparse;
            }

            /// <summary>
            /// Initializes all data structures.
            /// </summary>
            /// <param name="filename">File name for reader.</param>
            private void Initializations(String filename)
            {
                reader = new StreamReader(filename);

                inits = new Vector<uint>();
                targets = new Vector<uint>();
                distrSizes = new Vector<uint>();
                targetSlots = new Vector<Vector<Vector<uint>>>();
                probSlots = new Vector<Vector<Vector<double>>>();
                labeling = new Dictionary<string, uint>();
                label2Dist = new Vector<uint>();
                label2Number = new Vector<uint>();
                label2Prob = new Vector<double>();
                transitions = new ArrayList();

                sparse = null;
                numStates = 0;
                numP1Choices = 0;
                numP2Choices = 0;
                numCols = 0;
                numTransitions = 0;
            }

            /// <summary>
            /// Parses the initial state section.
            /// </summary>
            /// <param name="line">Last read line of the reader.</param>
            private void ReadInitStates(ref String line)
            {
                bool foundOne = false;
                if (line.StartsWith("INIT"))
                {
                    uint state;

                    // Reading stops at the first line that is not an unsigned integer; that line
                    // becomes the next section header.
                    while ((line = reader.ReadLine()) != null && UInt32.TryParse(line, out state))
                    {
                        inits.PushBack(state);
                        foundOne = true;
                    }
                }

                if (!foundOne)
                {
                    throw new ArgumentException("No initial states found.");
                }
            }

            /// <summary>
            /// Parses the unsafe state section.
            /// </summary>
            /// <param name="line">Last read line of the reader.</param>
            private void ReadUnsafeStates(ref String line)
            {
                if (line.StartsWith("UNSAFE"))
                {
                    uint state;

                    // An absent or empty UNSAFE section is allowed and leaves targets empty.
                    while ((line = reader.ReadLine()) != null && UInt32.TryParse(line, out state))
                    {
                        targets.PushBack(state);
                    }
                }
            }

            /// <summary>
            /// Parses the distribution section and builds the label structures.
            /// </summary>
            /// <param name="line">Last read line of the reader.</param>
            private void ReadDistributions(ref String line)
            {
                bool foundOne = false;
                // Position of the current label inside its distribution; it restarts at zero
                // whenever the distribution id changes.
                uint currPlace = 0;
                uint distId;
                double prob;
                uint prevDistId = 0;
                string label;

                if (line.StartsWith("DISTRIBUTIONS"))
                {
                    while ((line = reader.ReadLine()) != null && !line.StartsWith("TRANSITIONS"))
                    {
                        // Each line has the form "label distId prob". The probability is parsed
                        // with the invariant culture, so "0.5" is read the same under any locale.
                        string[] parts = line.Split(' ');
                        int thisIdx = 0;
                        label = parts[thisIdx++];
                        distId = UInt32.Parse(parts[thisIdx++]);
                        prob = Double.Parse(parts[thisIdx++], System.Globalization.CultureInfo.InvariantCulture);

                        // Labels of one distribution must be consecutive. When the id changes, the
                        // count for the finished distribution is stored, so distrSizes is indexed
                        // by order of appearance, not by the id value. Example: ids 0,0,1 give
                        // distrSizes {2,1}. A leading distribution with id 0 is correct, but any
                        // other first id pushes an extra 0 size first.
                        if (prevDistId != distId)
                        {
                            distrSizes.PushBack(currPlace);
                            currPlace = 0;
                        }

                        labeling.Add(label, label2Dist.Size);
                        label2Dist.PushBack(distId);
                        label2Prob.PushBack(prob);
                        label2Number.PushBack(currPlace);

                        prevDistId = distId;
                        currPlace++;
                        foundOne = true;
                    }

                    // Stores the size of the last distribution, which the loop never closes.
                    distrSizes.PushBack(currPlace);
                }

                if (!foundOne)
                {
                    throw new ArgumentException("No distrubitions found.");
                }
            }

            /// <summary>
            /// Parses the transition section and builds the matrix.
            /// </summary>
            /// <param name="line">Last read line of the reader.</param>
            private void ReadTransitions(ref String line)
            {
                bool foundOne = false;

                if (line.StartsWith("TRANSITIONS"))
                {
                    // Parse transition lines and build internal transition lists
                    ReadTransitionLines();

                    // Prepare distribution slots for transition memory
                    PrepareTransitionMemory();

                    // Build the sparse matrix structure

                    uint prev = 0;                  // To guarantee for expansion for states without transitions
                    // Starting at 1 makes a file whose transitions are all from state 0 still have
                    // one state.
                    uint newStates = 1;             // For empty states
                    // This pass repeats the state walk of PrepareTransitionMemory. Both must step
                    // through states in the same way, or the sizes preallocated there will not
                    // match what is added here.
                    PrepareDistributionSlots();

                    foreach (Transition trans in transitions)
                    {
                        newStates = Math.Max(newStates, trans.source + 1);
                        newStates = Math.Max(newStates, trans.target + 1);

                        // Get distribution and No. in distribution for current label
                        uint dist = label2Dist.GetElement(trans.label);

                        // Guarantee to be able to terminate the previous state
                        if (trans.source > prev)
                        {
                            // Build distribution finally and go to next state
                            BuildChoices();
                            // A state's choices are emitted only once a transition with a larger
                            // source appears, which is why transitions must be sorted by source.
                            sparse.FinishState();

                            // Prepare distributions for a new state
                            PrepareDistributionSlots();

                            // Prepare for the next state
                            prev++;

                            // Fill intermedate states without transitions
                            for (; prev < trans.source; prev++)
                            {
                                // A state without transitions gets a single self-loop with
                                // probability 1, so every state has at least one choice.
                                sparse.AddTransition(prev, 1);
                                sparse.FinishChoice();
                                sparse.FinishState();
                            }
                        }

                        // Transitions that share a distribution are grouped by label position.
                        // Choosing one target per non-empty position later yields a cross product.
                        uint slot = label2Number.GetElement(trans.label);
                        double prob = label2Prob.GetElement(trans.label);
                        targetSlots.GetElement(dist).GetElement(slot).PushBack(trans.target);
                        probSlots.GetElement(dist).GetElement(slot).PushBack(prob);

                        foundOne = true;
                    }

                    // Add all single transitions and build final distribution
                    numTransitions = (uint)transitions.Count;
                    // Emits the choices of the last source state, which the loop never closes.
                    BuildChoices();
                    sparse.FinishState();

                    // Fill up missing states in the source notation
                    while (sparse.GetNumStates() < newStates)
                    {
                        // States that appear only as targets beyond the last source also get a
                        // self-loop with probability 1.
                        sparse.AddTransition(sparse.GetNumStates(), 1);
                        sparse.FinishChoice();
                        sparse.FinishState();
                    }
                }

                if (!foundOne)
                {
                    // Raised when the TRANSITIONS section is absent or empty; the message does not
                    // name that section.
                    throw new ArgumentException("No initial states found.");
                }
            }

            /// <summary>
            /// Dry run of the construction that counts columns (nonzero entries) and choices, so
            /// that SparseNonDet can be created with exact sizes before any entry is added.
            /// </summary>
            private void PrepareTransitionMemory()
            {
                uint prev = 0;                  // To guarantee for expansion for states without transitions
                // Increases by one for each state that is closed or filled.
                uint currPos = 0;               // to calculate the required rows
                numStates = 1;
                PrepareDistributionSlots();

                numTransitions = 0;
                foreach (Transition trans in transitions)
                {
                    numStates = Math.Max(numStates, trans.source + 1);
                    numStates = Math.Max(numStates, trans.target + 1);

                    // Get distribution and No. in distribution for current label
                    uint dist = label2Dist.GetElement(trans.label);

                    // Guarantee to be able to terminate the previous state
                    if (trans.source > prev)
                    {
                        // Count choices
                        CountChoices();
                        currPos++;

                        // Reset distributions for a new state
                        PrepareDistributionSlots();

                        // Prepare for the next state
                        prev++;

                        // States strictly between the previous and the current source have no
                        // transitions. Each one takes one column and one choice, matching the
                        // self-loops added in ReadTransitions.
                        uint diff = (trans.source - prev);
                        numCols += diff;
                        numP1Choices += diff;
                        numP2Choices += diff;

                        currPos += diff;
                        prev += diff;
                    }

                    uint slot = label2Number.GetElement(trans.label);
                    double prob = label2Prob.GetElement(trans.label);
                    targetSlots.GetElement(dist).GetElement(slot).PushBack(trans.target);
                    probSlots.GetElement(dist).GetElement(slot).PushBack(prob);
                }

                // Add all single transitions and build final distribution
                numTransitions = (uint)transitions.Count;
                CountChoices();
                currPos++;

                // Fill up missing states in the source notation
                for (; currPos < numStates; currPos++)
                {
                    // 1 column
                    numCols++;

                    // 1 first state
                    numP1Choices++;

                    // 1 destination state with probability 1
                    numP2Choices++;
                }

                // Create matrix
                sparse = new SparseNonDet(numStates, numP2Choices, numCols);
            }

            /// <summary>
            /// Keeps one bucket per label position for each distribution and empties them for the
            /// next state. Resize keeps the existing inner vectors, and Clear only zeroes their
            /// sizes.
            /// </summary>
            private void PrepareDistributionSlots()
            {
                targetSlots.Resize(distrSizes.Size);
                probSlots.Resize(distrSizes.Size);

                for (uint i = 0; i < distrSizes.Size; i++)
                {
                    uint size = distrSizes.GetElement(i);
                    targetSlots.GetElement(i).Resize(size);
                    probSlots.GetElement(i).Resize(size);

                    for (uint j = 0; j < size; j++)
                    {
                        targetSlots.GetElement(i).GetElement(j).Clear();
                        probSlots.GetElement(i).GetElement(j).Clear();
                    }
                }
            }

            private void CountChoices()
            {
                for (uint i = 0; i < distrSizes.Size; i++)
                {
                    Vector<uint> targets = new Vector<uint>();
                    Vector<double> probs = new Vector<double>();
                    uint numCurrP2Choices = numP2Choices;
                    CountChoice(i, 0, targets, probs);

                    // A distribution counts as a first-layer choice only if it produced at least
                    // one combination for this state.
                    if (numCurrP2Choices < numP2Choices)
                    {
                        numP1Choices++;
                    }
                }
            }

            /// <summary>
            /// Counts one second-layer choice for each combination that takes one target from every
            /// non-empty slot. Example: slots of sizes 2, 0 and 3 give 6 choices with 2 columns
            /// each.
            /// </summary>
            private void CountChoice(uint choice, uint slotNr, Vector<uint> choiceTargets, Vector<double> choiceProbs)
            {
                // All slots have been visited; an empty combination means the distribution had no
                // transitions and is not counted.
                if (targetSlots.GetElement(choice).Size == slotNr)
                {
                    if (choiceTargets.Size > 0)
                    {
                        numCols += choiceTargets.Size;
                        numP2Choices++;
                    }
                }
                else
                {
                    Vector<uint> targets = targetSlots.GetElement(choice).GetElement(slotNr);
                    Vector<double> probs = probSlots.GetElement(choice).GetElement(slotNr);

                    if (targets.Size > 0)
                    {
                        for (uint i = 0; i < targets.Size; i++)
                        {
                            // produce all combinations
                            uint target = targets.GetElement(i);
                            double prob = probs.GetElement(i);
                            choiceTargets.PushBack(target);
                            choiceProbs.PushBack(prob);
                            CountChoice(choice, slotNr + 1, choiceTargets, choiceProbs);
                            choiceTargets.PopBack();
                            choiceProbs.PopBack();
                        }
                    }
                    else
                    {
                        CountChoice(choice, slotNr + 1, choiceTargets, choiceProbs);
                    }
                }
            }


            /// <summary>
            /// Reads in all transition lines.
            /// </summary>
            private void ReadTransitionLines()
            {
                string line;

                // Creates internal transition notation
                while ((line = reader.ReadLine()) != null && !line.StartsWith("END"))
                {
                    // Read in transition
                    string[] parts = line.Split(' ');

                    int idx = 0;
                    uint src = UInt32.Parse(parts[idx++]);
                    uint trg = UInt32.Parse(parts[idx++]);
                    String label = parts[idx++];

                    if (!labeling.ContainsKey(label))
                    {
                        // Every label used in a transition must be declared in DISTRIBUTIONS.
                        throw new ArgumentException("Unknown distribution label \"" + label + " \"in transition list.");
                    }

                    uint lbl = labeling[label];
                    transitions.Add(new Transition(src, trg, lbl));
                }
            }

            private void BuildChoices()
            {
                for (uint i = 0; i < distrSizes.Size; i++)
                {
                    Vector<uint> targets = new Vector <uint>();
                    Vector<double> probs = new Vector<double>();
                    bool changed = false;
                    BuildChoice(i, 0, targets, probs, changed);
                }
            }

            /// <summary>
            /// Must visit combinations in the same order and with the same skip rules as
            /// CountChoice. Each full combination becomes one choice in the matrix.
            /// </summary>
            private void BuildChoice(uint choice, uint slotNr, Vector<uint> choiceTargets, Vector<double> choiceProbs, bool changed)
            {
                if (targetSlots.GetElement(choice).Size == slotNr)
                {
                    if (choiceTargets.Size > 0)
                    {
                        for (uint i = 0; i < choiceTargets.Size; i++)
                        {
                            uint target = choiceTargets.GetElement(i);
                            double prob = choiceProbs.GetElement(i);
                            sparse.AddTransition(target, prob);
                        }

                        sparse.FinishChoice();
                        changed = true;
                    }
                }
                else
                {
                    Vector<uint> targets = targetSlots.GetElement(choice).GetElement(slotNr);
                    Vector<double> probs = probSlots.GetElement(choice).GetElement(slotNr);

                    if (targets.Size > 0)
                    {
                        for (uint i = 0; i < targets.Size; i++)
                        {
                            // produce all combinations
                            uint target = targets.GetElement(i);
                            double prob = probs.GetElement(i);
                            choiceTargets.PushBack(target);
                            choiceProbs.PushBack(prob);
                            BuildChoice(choice, slotNr + 1, choiceTargets, choiceProbs, changed);
                            choiceTargets.PopBack();
                            choiceProbs.PopBack();
                        }
                    }
                    else
                    {
                        BuildChoice(choice, slotNr + 1, choiceTargets, choiceProbs, changed);
                    }
                }
            }
        }
}
