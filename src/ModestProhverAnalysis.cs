/*
 * Defines the settings object for the prohver analysis and a toolchain component that analyzes an
 * NSHAModel with the analysis engine registered under phaverAnalysisEngineId. The settings
 * serialize under string keys and raise a change notification only when a value actually changes.
 * Analyze first checks the experiments, then runs a transformation graph to get one model per
 * experiment. For each of those models it applies a second transformation that carries the
 * experiment's interval values, checks the engine's restrictions, and runs the engine. The
 * engine's data sets are then grouped by experiment into nested DataSets. GetExperimentParameters
 * offers interval-typed parameters for sampling expressions without finite support.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Modest.Modularity;
using Modest.Automaton;

namespace Modest.Executables.Prohver
{
	/// <summary>
	/// Five settings are persisted. The keys written in GetObjectData must stay identical to the
	/// keys read in the deserialization constructor.
	/// </summary>
	[Serializable]
	public class ProhverAnalysisParameters : ParameterObject
	{
		#region constructor

		public ProhverAnalysisParameters()
			: base()
		{

		}

		/// <summary>
		/// Clone relies on this constructor to produce the copy.
		/// </summary>
		public ProhverAnalysisParameters(ProhverAnalysisParameters other)
			: base(other)
		{
		}

		/// <summary>
		/// Assigns through the properties, so any value that differs from a field default raises a
		/// change notification. A key missing from the stream makes the SerializationInfo getter
		/// throw.
		/// </summary>
		public ProhverAnalysisParameters(System.Runtime.Serialization.SerializationInfo information, System.Runtime.Serialization.StreamingContext context)
			: base(information, context)
		{
			GameAbstraction = information.GetBoolean("gameAbstraction");
			WeightPrecision = information.GetInt32("weightPrecision");
			Precision = information.GetDouble("precision");
			PhaverNoPartitionCheckRelevanceDuring = information.GetBoolean("phaverNoPartitionCheckRelevanceDuring");
			PhaverNoCheapContainReturnOthers = information.GetBoolean("phaverNoCheapContainReturnOthers");
		}

		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("gameAbstraction", gameAbstraction);
			info.AddValue("weightPrecision", weightPrecision);
			info.AddValue("precision", precision);
			info.AddValue("phaverNoPartitionCheckRelevanceDuring", phaverNoPartitionCheckRelevanceDuring);
			info.AddValue("phaverNoCheapContainReturnOthers", phaverNoCheapContainReturnOthers);
		}
		/// <summary>
		/// Copies the five settings from another instance through the setters, so only values that
		/// differ raise OnPropertyChanged. A null argument throws ArgumentNullException, and an
		/// object of any other type throws ArgumentException.
		/// </summary>
		public override void Load(IParameterObject parameters)
		{
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}

			ProhverAnalysisParameters analysisParameters = parameters as ProhverAnalysisParameters;
			if (analysisParameters == null)
			{
				throw new ArgumentException();
			}

			GameAbstraction = analysisParameters.gameAbstraction;
			WeightPrecision = analysisParameters.weightPrecision;
			Precision = analysisParameters.precision;
			PhaverNoPartitionCheckRelevanceDuring = analysisParameters.phaverNoPartitionCheckRelevanceDuring;
			PhaverNoCheapContainReturnOthers = analysisParameters.phaverNoCheapContainReturnOthers;
		}

		#endregion
		#region ICloneable Members

		public override object Clone()
		{
			return new ProhverAnalysisParameters(this);
		}
		#endregion
		#region precision

		private bool gameAbstraction;
		/// <summary>
		/// The defaults are 5 for weightPrecision and 1E-12 for precision. Analyze hands both
		/// values unchanged to the engine's parameter object.
		/// </summary>
		private int weightPrecision = 5;
		private double precision = 1E-12;

		[Browsable(true)]
		[Category("")]
		[Description("")]
		public double Precision
		{
			get
			{
				return precision;
			}
			set
			{
				// Exact double comparison: only a bitwise-different value counts as a change and
				// raises the notification.
				if (precision != value)
				{
					precision = value;
					OnPropertyChanged("Precision");
				}
			}
		}

		[Browsable(true)]
		[Category("")]
		[Description("The number of digits the weights of the outcoming PHAVer-file should have. Integers between 1 and 8 are allowed")]
		public int WeightPrecision
		{
			get
			{
				return weightPrecision;
			}
			// The setter stores any integer it is given. The value reaches the engine's
			// WeightPrecision property through reflection in Analyze.
			set
			{
				if (weightPrecision != value)
				{
					weightPrecision = value;
					OnPropertyChanged("WeightPrecision");
				}
			}
		}

		[Browsable(true)]
		[Category("")]
		[Description("Uses game abstraction for analysis.")]
		public bool GameAbstraction
		{
			get
			{
				return gameAbstraction;
			}
			set
			{
				if (gameAbstraction != value)
				{
					gameAbstraction = value;
					OnPropertyChanged("GameAbstraction");
				}
			}
		}

		#endregion

		#region phaver options

		private bool phaverNoPartitionCheckRelevanceDuring = false;
		private bool phaverNoCheapContainReturnOthers = false;

		[Browsable(true)]
		[Category("PHAVer options")]
		[Description("Disables the PARTITION_CHECK_TIME_RELEVANCE_DURING PHAVer option.")]
		public bool PhaverNoPartitionCheckRelevanceDuring
		{
			get
			{
				return phaverNoPartitionCheckRelevanceDuring;
			}
			set
			{
				if (phaverNoPartitionCheckRelevanceDuring != value)
				{
					phaverNoPartitionCheckRelevanceDuring = value;
					OnPropertyChanged("PhaverNoPartitionCheckRelevanceDuring");
				}
			}
		}

		[Browsable(true)]
		[Category("PHAVer options")]
		[Description("Disables the CHEAP_CONTAIN_RETURN_OTHERS PHAVer option.")]
		public bool PhaverNoCheapContainReturnOthers
		{
			get
			{
				return phaverNoCheapContainReturnOthers;
			}
			set
			{
				if (phaverNoCheapContainReturnOthers != value)
				{
					phaverNoCheapContainReturnOthers = value;
					OnPropertyChanged("PhaverNoCheapContainReturnOthers");
				}
			}
		}

		#endregion

		/// <summary>
		/// Only forwards to the base implementation.
		/// </summary>
		protected override void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);
		}
	}

	/// <summary>
	/// Exported to MEF as an IComponent. It is identified by Id and by the name "prohver".
	/// </summary>
	[Export(typeof(IComponent))]
	public sealed class ProhverAnalysisToolchain : AnalysisToolchain<ProhverAnalysisParameters>
	{
		#region properties

		private readonly Guid id = new Guid("19793CDA-6EF9-4232-AFB4-1A114DB601EF");
		public override Guid Id
		{
			get
			{
				return id;
			}
		}

		public override string Name
		{
			get
			{
				return "prohver";
			}
		}

		public override string Description
		{
			get
			{
				return "Model checking of SHA using Phaver";
			}
		}

		/// <summary>
		/// The same identifier is reported as AnalysisEngine and is used in Analyze to look up the
		/// engine instance.
		/// </summary>
		private readonly Guid phaverAnalysisEngineId = new Guid("973F034E-E73D-4C5A-9520-605712C2487D");
		/// <summary>
		/// The identifier of the analysis engine the analysis toolchain uses.
		/// </summary>
		public override Guid AnalysisEngine { get { return phaverAnalysisEngineId; } }

		private bool doNotPromptOverwrite;
		private bool solverOnly;
		private bool translationOnly;
		private bool valueIterationOnly;

		public bool ValueIterationOnly
		{
			get { return valueIterationOnly; }
			set { valueIterationOnly = value; }
		}

		public bool TranslationOnly
		{
			get { return translationOnly; }
			set { translationOnly = value; }
		}

		public bool SolverOnly
		{
			get { return solverOnly; }
			set { solverOnly = value; }
		}

		public bool DoNotPromptOverwrite
		{
			get { return doNotPromptOverwrite; }
			set { doNotPromptOverwrite = value; }
		}

		private readonly Guid nstaModellingFormalismId = new Guid("628230BA-EEC7-4C5B-A94B-BA05B96A854A");

		/// <summary>
		/// Appended to the base name of OutputFile or InputFile to form the file name passed to the
		/// engine.
		/// </summary>
		private readonly string defaultExtension = ".pha";
		public string DefaultExtension
		{
			get { return defaultExtension; }
		}

		private readonly string defaultInputFile = "tmp_model";
		public string DefaultInputFile
		{
			get { return defaultInputFile; }
		}

		/// <summary>
		/// An empty string means unset. OutputFile takes precedence over InputFile when choosing
		/// the engine's file name. When both are empty, a temporary file is used and deleted
		/// afterwards.
		/// </summary>
		private string inputFile = "";
		public string InputFile
		{
			get { return inputFile; }
			set { inputFile = value; }
		}

		private string outputFile = "";
		public string OutputFile
		{
			get { return outputFile; }
			set { outputFile = value; }
		}

		#endregion

		/// <summary>
		/// Transforms the model once per experiment, runs the PHAVer engine on each result and
		/// groups the returned data sets by experiment. Throws when the model is not an NSHAModel.
		/// Returns null when the experiment check fails, when the transformation fails, or when no
		/// experiment produced a result.
		/// </summary>
		protected override IAnalysisResults Analyze(ProhverAnalysisParameters parameters, IModel model, IEnumerable<IExperiment> modelParameters, OperationState operationState, IErrorHandler errors)
		{
			// create operation states for this analysis
			OperationState[] operationStates = operationState.Bind(1.0f, 99.0f);

			// check the experiments for structural correctness
			modelParameters.ToArray();
			// Only NSHAModel inputs are supported; any other model throws ArgumentException.
			NSHAModel nshaModel = model as NSHAModel;
			if (nshaModel == null)
			{
				throw new ArgumentException();
			}
			// Experiment errors are reported against the model's original document. On failure
			// nothing is transformed and null is returned.
			if (!nshaModel.CheckExperiments(modelParameters, errors.GetLocationErrorHandler(new DocumentLocation(nshaModel.OriginalDocument), Id)))
			{
				return null;
			}

			// prepare the transformation graph for the transformation operation
			// the nsta command line parsing depends on the exact ordering of the transformations!!!
			Guid experimentsTransformationId = new Guid("EFA1EAC4-3C59-44EE-8C2B-AB072CFDB278");
			TransformationGraph transformations = new TransformationGraph(
				AutomatonComponents.CompositionFlatteningConversion,
				experimentsTransformationId,
				AutomatonComponents.BoolToIntVariableConversion,
				new Guid("420D1820-C184-4B9C-AD1C-FE9345479D28"),
				new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC"),
				new Guid("9DC5DBF0-56BD-4F2E-B765-1BF3B2E25C2E"));

			// obtain the default parameters for each transformation and adjust them as necessary
			Func<Guid, IParameterObject> transformationParameters = transformations.GetDefaultParameters();
			// "Experiments" must match the parameter name on the experiments transformation's
			// parameter object. This is how the experiments steer the expansion into separate
			// models.
			transformationParameters(experimentsTransformationId).SetValue("Experiments", modelParameters.ToArray());

			// trigger the operation
			IModel[] transformedModels = transformations.Execute(nshaModel, transformationParameters, operationStates[0], errors);
			// A null array means the transformation failed, so no engine run takes place.
			if (transformedModels == null)
			{
				return null;
			}

			// invoke analysis engine to generate model files for each containing the reset branching time formula of interest
			string tmpFile = "";
			// Only the file name survives. For example, an outputFile of "out/model.txt" yields
			// "model.pha" in the current working directory. With neither name set, GetTempFileName
			// creates an empty temporary file and returns its path.
			if (!string.IsNullOrEmpty(outputFile))
			{
				tmpFile = Path.GetFileNameWithoutExtension(outputFile)+defaultExtension;
			}
			else if (!string.IsNullOrEmpty(inputFile))
			{
				tmpFile = Path.GetFileNameWithoutExtension(inputFile)+defaultExtension;
			}
			else
			{
				tmpFile = Path.GetTempFileName();
			}
			IAnalysisEngine phaverEngine = (IAnalysisEngine)Components.Instance.GetRequired(phaverAnalysisEngineId);
			IParameterObject phaverEngineParameters = phaverEngine.GetDefaultAnalysisParameters();
			// The property names must exist on the engine's parameter object. Otherwise
			// GetProperty returns null and the SetValue call throws NullReferenceException.
			phaverEngineParameters.GetType().GetProperty("OutputFile").SetValue(phaverEngineParameters, tmpFile, null);
			phaverEngineParameters.GetType().GetProperty("Precision").SetValue(phaverEngineParameters, parameters.Precision, null);
			phaverEngineParameters.GetType().GetProperty("WeightPrecision").SetValue(phaverEngineParameters, parameters.WeightPrecision, null);
			phaverEngineParameters.GetType().GetProperty("PhaverNoPartitionCheckRelevanceDuring").SetValue(phaverEngineParameters, parameters.PhaverNoPartitionCheckRelevanceDuring, null);
			phaverEngineParameters.GetType().GetProperty("PhaverNoCheapContainReturnOthers").SetValue(phaverEngineParameters, parameters.PhaverNoCheapContainReturnOthers, null);

			// One child state per transformed model, picked by index i in the loop below.
			OperationState[] externalAnalysisOperationStates
					= operationStates[1].Bind(transformedModels.Length);

			//store experiment and result
			LinkedList<Tuple<IModel, IAnalysisResults>> analysisResults = new LinkedList<Tuple<IModel, IAnalysisResults>>();

			//prepairs for new tranformarions
			string inputPhaverFile = Path.GetTempFileName();
			string inputFoxglynnFile = Path.GetTempFileName();
			for (int i = 0; i < transformedModels.Length; i++)
			{
				// Three child states, used in order for the interval transformation, the
				// restriction check and the engine run.
				OperationState[] analysisOperationStates
					= externalAnalysisOperationStates[i].Bind(2.0f, 1.0f, 97.0f);

				NSHAModel iterationModel = transformedModels[i] as NSHAModel;
				// A model without an experiment tag gets an empty interval map below.
				IExperiment rParameters = iterationModel.Tags.OfType<IExperiment>().FirstOrDefault();

				Guid sptaParamsTransId = new Guid("CAE97978-4436-443A-BE7B-B5B1A1F869D4");
				TransformationGraph sptaParamsTrans = new TransformationGraph(sptaParamsTransId, new Guid("10D9051D-FA26-468F-B138-60F26C729037"));
				Func<Guid, IParameterObject> sptaParamsTransParams = sptaParamsTrans.GetDefaultParameters();
				sptaParamsTransParams(sptaParamsTransId).SetValue("UseIntervals", true);
				if (rParameters == null)
				{
					sptaParamsTransParams(sptaParamsTransId).SetValue("Intervals", new Dictionary<string, Interval<double>[]>());
				}
				else
				{
					// Keeps only parameters whose value is an Interval<double>[]. For example, a
					// parameter p bound to intervals and q bound to 3.0 give a map holding p
					// alone.
					var toDict = from parameterName in rParameters.Parameters
								 where rParameters[parameterName].Value is Interval<double>[]
								 select new { ParameterName = parameterName, Values = (Interval<double>[])rParameters[parameterName].Value }
								 ;
					Dictionary<string, Interval<double>[]> tmpDict = toDict.ToDictionary(a => a.ParameterName, a => a.Values);

					sptaParamsTransParams(sptaParamsTransId).SetValue("Intervals", tmpDict);
				}
				// If the interval transformation returns null, that model is skipped without
				// recording a result.
				var tmpmodel = sptaParamsTrans.Execute(iterationModel, sptaParamsTransParams, analysisOperationStates[0], errors);
				if (tmpmodel != null)
				{
					iterationModel = tmpmodel[0] as NSHAModel;
					// A model that fails the engine's restrictions is skipped; the loop moves on
					// to the next one.
					if (!phaverEngine.GetRestrictions(phaverEngineParameters).CheckRestrictions(iterationModel,analysisOperationStates[1],errors))
					{
						continue;
					}
					IAnalysisResults analysisResult = phaverEngine.Analyze(
						phaverEngineParameters,
						iterationModel,
						new IExperiment[] { },
						analysisOperationStates[2],
						errors);

					if (analysisResult != null)
					{
						// Stores the experiment-expanded model, not the interval-transformed one,
						// so grouping below uses the experiment tag that model carries.
						analysisResults.AddLast(Tuple.Create(transformedModels[i], analysisResult));
					}
				}

			}
			File.Delete(inputPhaverFile);
			File.Delete(inputFoxglynnFile);
			// Removes the engine file only when it came from GetTempFileName. Files named after
			// OutputFile or InputFile are kept.
			if (string.IsNullOrEmpty(outputFile) && string.IsNullOrEmpty(inputFile))
			{
				File.Delete(tmpFile);
			}
			// Returns null when every model was skipped or the engine returned null for each.
			if (analysisResults.Count == 0)
			{
				return null;
			}

			// collect results
			Dictionary<IExperiment, LinkedList<IDataSet>> experimentResults
				= new Dictionary<IExperiment, LinkedList<IDataSet>>();
			foreach (Tuple<IModel, IAnalysisResults> analysisResult in analysisResults)
			{
				// obtain artifacts
				IModel analysisIterationModel = analysisResult.Item1;
				IAnalysisResults phaverResults = analysisResult.Item2;

				// note that phaver has to be added as a dataset to the analysis results
				IDataSet phaverDataSet = phaverResults.Results.DataSets.First();

				// collect the results of each phaver invocation so they may be returned later
				IExperiment experiment = analysisIterationModel.Tags.OfType<IExperiment>().FirstOrDefault();
				if (experiment == null)
				{
					// A model without an experiment tag has its data grouped under a newly created
					// Experiment.
					experiment = new Experiment();
				}

				// append the results
				if (!experimentResults.ContainsKey(experiment))
				{
					experimentResults.Add(experiment, new LinkedList<IDataSet>());
				}
				// Appending lets several models that share one experiment key contribute to the
				// same list.
				experimentResults[experiment].AddAll(phaverDataSet.DataSets);
			}

			// post-process the analysis results 
			return
				new AnalysisResults(
					nshaModel.OriginalDocument,
					new DataSet(
						experimentResults.Keys.SelectArray
							(experiment => new DataSet(experiment, experimentResults[experiment].ToArray()))));
		}

		/// <summary>
		/// Throws ArgumentException for non-NSHA models. Otherwise returns the model's own
		/// parameters, followed by one interval-typed parameter per sampling expression whose
		/// distribution lacks finite support.
		/// </summary>
		protected override IEnumerable<IExperimentParameter> GetExperimentParameters(ProhverAnalysisParameters analysisParameters, IModel model)
		{
			NSHAModel nshaModel = model as NSHAModel;
			if (!(model is NSHAModel))
			{
				throw new ArgumentException();
			}
			string[] distributions = nshaModel.AutomataNetwork.GetSamplingExpressionNames(pds => !pds.IsFiniteSupport);
			return nshaModel.Parameters.Concat(
				distributions.Select(s => new ExperimentParameter(s, IntervalAbstractionTypeInfo.Instance, null, false)));
		}
	}
}
