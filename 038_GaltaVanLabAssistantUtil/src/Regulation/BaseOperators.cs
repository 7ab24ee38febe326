/*
 * Generic delegates for a predicate and for unary and binary operators.
 */
namespace GaltaVan.LabAssistant.Util.Regulation {
    public delegate bool UnaryCondition<T>(T op);

    public delegate T UnaryOperator<T>(T op);
	public delegate T BinaryOperator<T>(T op1, T op2);
}
