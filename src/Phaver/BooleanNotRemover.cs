using Modest.Expressions;

namespace Modest.Executables.Prohver.Phaver
{
    /// <summary>
    /// Moves every negation down to the atoms, as PHAVer has no negation: !(a && b) becomes
    /// !a || !b, !(a == b) becomes a != b, !(a &lt; b) becomes a >= b and !!a becomes a. An atom
    /// that has no negated form keeps its negation.
    /// </summary>
    sealed class BooleanNotRemover
    {
        public Expression DoRemove(Expression exp)
        {
            return Remove(exp, false);
        }

        private Expression Remove(Expression exp, bool negate)
        {
            if (exp is BooleanNot)
            {
                return Remove((exp as BooleanNot).Expression, !negate);
            }
            if (exp is BooleanAnd || exp is BooleanOr)
            {
                var op = exp as BinaryOperator;
                var left = Remove(op.Left, negate);
                var right = Remove(op.Right, negate);
                // De Morgan: a negated conjunction is a disjunction of the negated operands.
                if ((exp is BooleanAnd) != negate)
                {
                    return new BooleanAnd(left, right, exp.Location);
                }
                return new BooleanOr(left, right, exp.Location);
            }
            if (!negate)
            {
                return exp;
            }

            var binary = exp as BinaryOperator;
            if (exp is BooleanValue)
                return new BooleanValue(!(exp as BooleanValue).Value, exp.Location);
            if (exp is Equal)
                return new NotEqual(binary.Left, binary.Right, exp.Location);
            if (exp is NotEqual)
                return new Equal(binary.Left, binary.Right, exp.Location);
            if (exp is LessThan)
                return new GreaterEqual(binary.Left, binary.Right, exp.Location);
            if (exp is LessEqual)
                return new GreaterThan(binary.Left, binary.Right, exp.Location);
            if (exp is GreaterThan)
                return new LessEqual(binary.Left, binary.Right, exp.Location);
            if (exp is GreaterEqual)
                return new LessThan(binary.Left, binary.Right, exp.Location);
            return new BooleanNot(exp, exp.Location);
        }
    }
}
