/*
 * A parameter base class with no settings of its own, from which the analysis parameters derive.
 * It serializes nothing, and Load only checks that the argument is non-null and of this type.
 * Clone creates a new instance through the copy constructor.
 */
using System;
using System.Runtime.Serialization;
using Modest.Modularity;

namespace Modest.Executables.Prohver {
  public class PhaverEngineParameters : ParameterObject {

    public PhaverEngineParameters() { }
    public PhaverEngineParameters(PhaverEngineParameters other) : base(other) { }
    public PhaverEngineParameters(SerializationInfo information, StreamingContext context)
      : base(information, context) { }

    public override void GetObjectData(SerializationInfo info, StreamingContext context) {
    }

    public override void Load(IParameterObject parameters) {
      if (parameters == null) throw new ArgumentNullException("parameters");
      if (!(parameters is PhaverEngineParameters)) throw new ArgumentException();
    }

    public override object Clone() {
      return new PhaverEngineParameters(this);
    }
  }
}
