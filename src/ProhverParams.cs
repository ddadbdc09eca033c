/*
 * Holds the command-line parameters of the reachability tool on top of the inherited analysis
 * parameters. Each setter raises OnPropertyChanged only when the value changes, and that override
 * validates the changed property and stores an error text, or null to clear it, through the
 * inherited string indexer. The deserialization constructor, GetObjectData and Load each handle
 * the same thirteen own fields, so a new parameter must be added to all three. Several inherited
 * settings are redeclared with new and forward to the base so they carry this class's parameter
 * attributes.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Linq;
using System.IO;

using Modest.Modularity;
using Modest.Expressions;
using Modest.CommandLine;
using Modest.Configuration;

namespace Modest.Executables.Prohver
{
    [Serializable()]
    [DefaultProperty("InputFile")]
    [Description("Computes maximal and minimal reachability probabilities of a representation of the stochastic hybrid automaton of a Modest process.")]
    public class ProhverParams : ProhverAnalysisParameters
    {
        /// <summary>
        /// Starts as a two-element array of nulls from the constructor.
        /// </summary>
        private string[] inputFiles;
        private string defaultExtension;
        private string defaultInputFile;

        private bool doNotPromptOverwrite;
        private string outputFile;

        /// <summary>
        /// Seeded from configuration; valid only if empty or if its upper-cased text equals a
        /// SolverType name.
        /// </summary>
        private string solver;
        private string solverPath;
        private bool showHelp;

        /// <summary>
        /// Stays Guid.Empty unless set, as the constructor leaves it untouched.
        /// </summary>
        private Guid inputFormalism;
        private bool translationOnly;
        private bool solverOnly;
        private bool valueIterationOnly;
        private string[] experiments;

        public ProhverParams()
            : base()
        {
            // Fields are written directly here, so no OnPropertyChanged validation runs at
            // construction.
            translationOnly = false;
            solverOnly = false;
            valueIterationOnly = false;
            outputFile = "";
            doNotPromptOverwrite = false;

            defaultExtension = ".pha";
            defaultInputFile = "tmp_model";
            inputFiles = new string[2];

            // The as string cast gives null when the configuration value is not a string, which
            // the Solver validation would accept as empty.
            solver = Configuration.Configuration.Default["solver"] as string;
            solverPath = Configuration.Configuration.Default["solver-path"] as string;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public ProhverParams(ProhverParams other)
            : base(other)
        { }

        /// <summary>
        /// Deserialization constructor.
        /// </summary>
        public ProhverParams(SerializationInfo information, StreamingContext context)
            : base(information, context)
        {
            // Assigning through the properties runs validation, but only for values that differ
            // from the fields' defaults, since setters skip equal values; a missing key makes
            // SerializationInfo throw.
            this.InputFiles = (string[])information.GetValue("inputFiles", typeof(string[]));
            this.DoNotPromptOverwrite = information.GetBoolean("doNotPromptOverwrite");
            this.OutputFile = information.GetString("outputFile");
            this.DefaultExtension = information.GetString("defaultExtension");
            this.DefaultInputFile = information.GetString("defaultInputFile");
            this.TranslationOnly = information.GetBoolean("translationOnly");
            this.SolverOnly = information.GetBoolean("solverOnly");
            this.ValueIterationOnly = information.GetBoolean("valueIterationOnly");
            this.Solver = information.GetString("solver");
            this.SolverPath = information.GetString("solverPath");
            this.InputFormalism = (Guid)information.GetValue("inputFormalism", typeof(Guid));
            this.ShowHelp = information.GetBoolean("showHelp");
            this.Experiments = (string[])information.GetValue("experiments", typeof(string[]));
        }

        #region Implementation of ISerializable

        /// <inherit-doc />
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Keys must match those the deserialization constructor reads; the order of the
            // AddValue calls does not matter.
            base.GetObjectData(info, context);
            info.AddValue("inputFiles", inputFiles);
            info.AddValue("doNotPromptOverwrite", doNotPromptOverwrite);
            info.AddValue("outputFile", outputFile);
            info.AddValue("defaultExtension", defaultExtension);
            info.AddValue("defaultInputFile", defaultInputFile);
            info.AddValue("translationOnly", translationOnly);
            info.AddValue("solverOnly", solverOnly);
            info.AddValue("valueIterationOnly", valueIterationOnly);
            info.AddValue("solver", solver);
            info.AddValue("solverPath", solverPath);
            info.AddValue("inputFormalism", inputFormalism);
            info.AddValue("experiments", experiments);
            info.AddValue("showHelp", showHelp);
        }

        #endregion

        /// <inherit-doc />
        public override void Load(IParameterObject parameters)
        {
            // Null is rejected first, then any parameter object that is not a ProhverParams,
            // before any value is changed.
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            ProhverParams typedParameters = parameters as ProhverParams;

            if (typedParameters == null)
            {
                throw new ArgumentException();
            }

            // Base values load first; the own fields are then copied through the properties, so
            // changed values are validated.
            base.Load(parameters);

            // Arrays are copied by reference, so this object and the source share them.
            this.InputFiles = typedParameters.inputFiles;
            this.DoNotPromptOverwrite = typedParameters.doNotPromptOverwrite;
            this.OutputFile = typedParameters.outputFile;
            this.DefaultExtension = typedParameters.defaultExtension;
            this.DefaultInputFile = typedParameters.defaultInputFile;
            this.TranslationOnly = typedParameters.translationOnly;
            this.SolverOnly = typedParameters.solverOnly;
            this.ValueIterationOnly = typedParameters.valueIterationOnly;
            this.Solver = typedParameters.solver;
            this.SolverPath = typedParameters.solverPath;
            this.ShowHelp = typedParameters.showHelp;
            this.InputFormalism = typedParameters.inputFormalism;
            this.Experiments = typedParameters.experiments;
        }

        /// <inherit-doc />
        public override object Clone()
        {
            // Clone relies on the copy constructor, which passes the other object only to the base
            // constructor.
            return new ProhverParams(this);
        }

        #region Parameters

        /// <summary>
        /// Gets or sets the amount of allowed rounding errors.
        /// </summary>
        [ParameterAttribute("precision", Shortcut = "p")]
        [CategoryAttribute("")]
        [DescriptionAttribute("")]
        [Browsable(true)]
        public new double Precision
        {
            // Forwards to the inherited member; new only hides it when accessed through this type.
            get { return base.Precision; }
            set { base.Precision = value; }
        }

        [ParameterAttribute("weight-precision", Shortcut = "W")]
        [CategoryAttribute("")]
        [DescriptionAttribute("The number of digits the weights of the outcoming PHAVer-file should have. Integers between 1 and 8 are allowed")]
        [Browsable(true)]
        public new int WeightPrecision
        {
            get { return base.WeightPrecision; }
            set { base.WeightPrecision = value; }
        }


        [ParameterAttribute("game-abstraction", Shortcut = "G")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Uses game abstraction for analysis.")]
        [Browsable(true)]
        public new bool GameAbstraction
        {
            get { return base.GameAbstraction; }
            set { base.GameAbstraction = value; }
        }

        [ParameterAttribute("no-partition-check-time-relevance-during")]
        [CategoryAttribute("PHAVer options")]
        [DescriptionAttribute("Disables the PARTITION_CHECK_TIME_RELEVANCE_DURING PHAVer option.")]
        [Browsable(true)]
        public new bool PhaverNoPartitionCheckRelevanceDuring
        {
            // Same forwarding as Precision; the option flags are kept by the base and have no
            // branch of their own in OnPropertyChanged.
            get { return base.PhaverNoPartitionCheckRelevanceDuring; }
            set { base.PhaverNoPartitionCheckRelevanceDuring = value; }
        }

        [ParameterAttribute("no-cheap-contain-return-others")]
        [CategoryAttribute("PHAVer options")]
        [DescriptionAttribute("Disables the CHEAP_CONTAIN_RETURN_OTHERS PHAVer option.")]
        [Browsable(true)]
        public new bool PhaverNoCheapContainReturnOthers
        {
            get { return base.PhaverNoCheapContainReturnOthers; }
            set { base.PhaverNoCheapContainReturnOthers = value; }
        }

        [ParameterAttribute("experiment", Shortcut = "E", Placeholder = "values", AllowMultipleValues = true)]
        [CategoryAttribute("")]
        [DescriptionAttribute("Use the specified values for uninitialized constants and the specified intervals to overapproximate named sampling expressions, as in -E \"C1 = 5, C2 = 6, D = 3.0, Norm1 = {(-infinity, 1.9], [1.5, infinity)}\". May be specified more than once in order to perform multiple experiments.")]
        [Browsable(true)]
        public string[] Experiments
        {
            get
            {
                return experiments;
            }
            set
            {
                // Arrays compare by reference, so a new array with equal contents still counts as
                // a change and raises the event.
                if (experiments != value)
                {
                    experiments = value;
                    OnPropertyChanged("Experiments");
                }
            }
        }

        [ParameterAttribute("output", Shortcut = "O", Placeholder = "file")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Specifies the file to write the output to. If omitted, it is written to standard output.")]
        [Browsable(true)]
        public string OutputFile
        {
            get
            {
                return outputFile;
            }
            set
            {
                // Strings compare by value, so setting the same text again raises nothing and
                // skips validation.
                if (outputFile != value)
                {
                    outputFile = value;
                    OnPropertyChanged("OutputFile");
                }
            }
        }

        [ParameterAttribute("no-prompt-overwrite", Shortcut = "Y")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Suppresses prompting to confirm you want to overwrite an existing file.")]
        [Browsable(true)]
        public bool DoNotPromptOverwrite
        {
            get
            {
                return doNotPromptOverwrite;
            }
            set
            {
                if (doNotPromptOverwrite != value)
                {
                    doNotPromptOverwrite = value;
                    OnPropertyChanged("DoNotPromptOverwrite");
                }
            }
        }


        /// <summary>
        /// Browsable(false) keeps this out of property-grid views; the constructor default is
        /// ".pha".
        /// </summary>
        [ParameterAttribute("default-extension")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Specifies the default extension for solver input files. If ommited the solver standard is taken.")]
        [Browsable(false)]
        public string DefaultExtension
        {
            get
            {
                return defaultExtension;
            }
            set
            {
                if (defaultExtension != value)
                {
                    defaultExtension = value;
                    OnPropertyChanged("DefaultExtension");
                }
            }
        }

        /// <summary>
        /// Also hidden from property grids; it defaults to "tmp_model" and has no branch of its own
        /// in OnPropertyChanged.
        /// </summary>
        [ParameterAttribute("default-input")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Specifies the default input file for the choosen tool operation mode.")]
        [Browsable(false)]
        public string DefaultInputFile
        {
            get
            {
                return defaultInputFile;
            }
            set
            {
                if (defaultInputFile != value)
                {
                    defaultInputFile = value;
                    OnPropertyChanged("DefaultInputFile");
                }
            }
        }

        [ParameterAttribute(Placeholder="file")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Specifies the input files for the choosen tool operation mode. If omitted, read from standard input.")]
        [Browsable(true)]
        public string[] InputFiles
        {
            get
            {
                return inputFiles;
            }
            set
            {
                // Null passes validation, and so does an empty array; each listed file must exist
                // and be readable.
                if (inputFiles != value)
                {
                    inputFiles = value;
                    OnPropertyChanged("InputFiles");
                }
            }
        }

        /// <summary>
        /// At most one of TranslationOnly, SolverOnly and ValueIterationOnly may be true; a
        /// conflict is recorded as an error, not prevented.
        /// </summary>
        [ParameterAttribute("translation-only", Shortcut = "T")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Just translate given input file (.modest) to an input file of the specified solver.")]
        [Browsable(true)]
        public bool TranslationOnly
        {
            get
            {
                return translationOnly;
            }
            set
            {
                if (translationOnly != value)
                {
                    translationOnly = value;
                    OnPropertyChanged("TranslationOnly");
                }
            }
        }

        [ParameterAttribute("solver-only", Shortcut = "S")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Just invoke specified (or default) solver.")]
        [Browsable(true)]
        public bool SolverOnly
        {
            get
            {
                return solverOnly;
            }
            set
            {
                if (solverOnly != value)
                {
                    solverOnly = value;
                    OnPropertyChanged("SolverOnly");
                }
            }
        }

        [ParameterAttribute("value-iteration-only", Shortcut = "I")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Just perform value iteration on the given input file.")]
        [Browsable(true)]
        public bool ValueIterationOnly
        {
            get
            {
                return valueIterationOnly;
            }
            set
            {
                if (valueIterationOnly != value)
                {
                    valueIterationOnly = value;
                    OnPropertyChanged("ValueIterationOnly");
                }
            }
        }

        /// <summary>
        /// OnPropertyChanged has no branch for this property, so this class accepts any Guid.
        /// </summary>
        [ParameterAttribute("input", Shortcut = "Z")]
        [InputToolchainAttribute]
        [CategoryAttribute("")]
        [DescriptionAttribute("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
        [Browsable(true)]
        public Guid InputFormalism
        {
            get
            {
                return inputFormalism;
            }
            set
            {
                if (inputFormalism != value)
                {
                    inputFormalism = value;
                    OnPropertyChanged("InputFormalism");
                }
            }
        }

        [ParameterAttribute("solver", Shortcut = "s", Placeholder = "solver")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Specifies the type and the path to the executable of the solver to use. If omitted, uses default.")]
        [Browsable(true)]
        public string Solver
        {
            get
            {
                return solver;
            }
            set
            {
                // Validated in OnPropertyChanged against SolverType; an unknown name is kept and
                // an error is recorded.
                if (solver != value)
                {
                    solver = value;
                    OnPropertyChanged("Solver");
                }
            }
        }

        /// <summary>
        /// Uses the same parameter name as Solver with Index 1, matching Solver's description of an
        /// option that carries both the solver type and the executable path.
        /// </summary>
        [ParameterAttribute("solver", Placeholder = "executable", Index = 1)]
        [Browsable(true)]
        public string SolverPath
        {
            get
            {
                return solverPath;
            }
            set
            {
                // Checked for existence and readability each time it changes.
                if (solverPath != value)
                {
                    solverPath = value;
                    OnPropertyChanged("SolverPath");
                }
            }
        }

        /// <summary>
        /// No validation branch; the value is only stored and serialized.
        /// </summary>
        [ParameterAttribute("help", Shortcut = "?")]
        [CategoryAttribute("")]
        [DescriptionAttribute("Show usage information.")]
        [Browsable(true)]
        public bool ShowHelp
        {
            get
            {
                return showHelp;
            }
            set
            {
                if (showHelp != value)
                {
                    showHelp = value;
                    OnPropertyChanged("ShowHelp");
                }
            }
        }

        #endregion

        /// <summary>
        /// Base handling runs first; the override then validates only the property that changed,
        /// keying errors by property name, and null clears a previous error.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == "Solver")
            {
                if (!string.IsNullOrEmpty(solver))
                {
                    // The name is upper-cased before lookup, so "abc" matches only a SolverType
                    // member spelled ABC; an empty or null solver clears the error.
                    if (!Enum.GetNames(typeof(SolverType)).Contains<string>(solver.ToUpper()))
                    {
                        this["Solver"] = "Unknown Solver Type \"" + solver + "\".";
                    }
                    else
                    {
                        this["Solver"] = null;
                    }
                }
                else
                {
                    this["Solver"] = null;
                }
            }
            else if (propertyName == "SolverPath")
            {
                if (!string.IsNullOrEmpty(solverPath))
                {
                    // Clears first, then each failing check overwrites; if both fail, the read
                    // message replaces the not-found one.
                    this["SolverPath"] = null;
                    if (!File.Exists(solverPath))
                    {
                        this["SolverPath"] = "File \"" + solverPath + "\" not found.";
                    }

                    if (!CommandLineHelper.CanReadFile(solverPath))
                    {
                        this["SolverPath"] = "Cannot read file \"" + solverPath + "\".";
                    }
                }
                else
                {
                    this["SolverPath"] = null;
                }
            }
            else if (propertyName == "TranslationOnly")
            {
                // Each of the three modes checks its own pairings when it changes. Without a
                // conflict it clears its entry, and those of the other two unless they still
                // conflict with each other.
                if ((translationOnly && solverOnly) || (translationOnly && valueIterationOnly))
                {
                    // All three branches use the same text, stored under the key of the property
                    // that changed.
                    this["TranslationOnly"] = "Cannot have several actionOnly commands (-T, -S, -I).";
                }
                else
                {
                    this["TranslationOnly"] = null;
                    // Example: with -S and -I both still set, clearing -T leaves their two errors;
                    // with only -S set, both their entries are cleared.
                    if (!(solverOnly && valueIterationOnly))
                    {
                        this["SolverOnly"] = null;
                        this["ValueIterationOnly"] = null;
                    }
                }
            }
            else if (propertyName == "SolverOnly")
            {
                // Mirrors the TranslationOnly branch: setting -S while -T is set records an error
                // under SolverOnly only, leaving the TranslationOnly entry as it was.
                if ((translationOnly && solverOnly) || (solverOnly && valueIterationOnly))
                {
                    this["SolverOnly"] = "Cannot have several actionOnly commands (-T, -S, -I).";
                }
                else
                {
                    this["SolverOnly"] = null;
                    if (!(translationOnly && valueIterationOnly))
                    {
                        this["TranslationOnly"] = null;
                        this["ValueIterationOnly"] = null;
                    }
                }
            }
            else if (propertyName == "ValueIterationOnly")
            {
                if ((translationOnly && valueIterationOnly) || (solverOnly && valueIterationOnly))
                {
                    this["ValueIterationOnly"] = "Cannot have several actionOnly commands (-T, -S, -I).";
                }
                else
                {
                    this["ValueIterationOnly"] = null;
                    // Here the other two entries stay when -T and -S still conflict with each
                    // other.
                    if (!(translationOnly && solverOnly))
                    {
                        this["TranslationOnly"] = null;
                        this["SolverOnly"] = null;
                    }
                }
            }
            else if (propertyName == "OutputFile")
            {
                // A null or empty path is accepted; only a nonempty path must be writable.
                if (!string.IsNullOrEmpty(outputFile) && !CommandLineHelper.CanWriteFile(outputFile))
                {
                    this["OutputFile"] = "Cannot write to file \"" + outputFile + "\".";
                }
                else
                {
                    this["OutputFile"] = null;
                }
            }
            else if (propertyName == "InputFiles")
            {
                bool ok = true;
                if (inputFiles != null)
                {
                    // Stops at the first bad file, so only one error is reported; existence is
                    // checked before readability.
                    foreach (string f in inputFiles)
                    {
                        if (!File.Exists(f))
                        {
                            this["InputFiles"] = "File \"" + f + "\" not found.";
                            ok = false;
                            break;
                        }
                        else if (!CommandLineHelper.CanReadFile(f))
                        {
                            this["InputFiles"] = "Cannot read file \"" + f + "\".";
                            ok = false;
                            break;
                        }
                    }
                }

                // The entry is cleared only when every file passed, including when the array is
                // null or empty.
                if (ok)
                {
                    this["InputFiles"] = null;
                }
            }
        }
    }
}
