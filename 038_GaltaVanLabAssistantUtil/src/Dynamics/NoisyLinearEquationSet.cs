/*
 * Represents a linear equation set with a noise matrix, either as a root set built from A and
 * square V, or as a derived set defined by a matrix K applied to a root. Derived sets compute A as
 * K times the root's A and V as K times the root's V times K transposed, only when first read, and
 * then cache them. The operators build new derived sets by combining K matrices of sets that share
 * the same root.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.NetMath;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	/// <summary>
	/// Summary description for NoisyLinearEquationSet.
	/// </summary>
	public class NoisyLinearEquationSet
	{

		SimpleSparseMatrix m_A;
		SimpleSparseMatrix m_V;

		/// <summary>
		/// Operators pass an existing set's Source, so each derived set points at a root set, and a
		/// root points at itself.
		/// </summary>
		readonly NoisyLinearEquationSet Source;
		/// <summary>
		/// Maps the root's rows onto this set's rows; for a root it is the identity.
		/// </summary>
		readonly SimpleSparseMatrix K;


		public NoisyLinearEquationSet(SimpleSparseMatrix A, SimpleSparseMatrix V)
		{
			if(A.Height != V.Height) throw new ArgumentException("Size mismatch");
			if(V.Height != V.Width) throw new ArgumentException("Size mismatch");
			m_A = A;
			m_V = V;

			Source = this;
			K = SimpleSparseMatrix.CreateIdentity(V.Height);
		}

		NoisyLinearEquationSet(NoisyLinearEquationSet source, SimpleSparseMatrix K)
		{
			if(K.Width != source.A.Height) throw new ArgumentException("Size mismatch");
			Source = source;
			this.K = K;
		}

		public int Height
		{
			get {
				return K.Height;
			}
		}

		public SimpleSparseMatrix A
		{
			get {
				if(m_A==null) m_A = K * Source.A;
				return m_A;
			}
		}

		public SimpleSparseMatrix V
		{
			get {
				// V transforms like a covariance, so scaling K by 2 multiplies V by 4.
				if(m_V==null) m_V = K * Source.V * K.Transpose;
				return m_V;
			}
		}

		#region Operators

		public static NoisyLinearEquationSet operator+(NoisyLinearEquationSet op1, NoisyLinearEquationSet op2)
		{
			// Reference comparison: both operands must derive from the same root, since K is only
			// meaningful relative to it.
			if(op1.Source != op2.Source)
				throw new ArgumentException("Source mismatch");

			SimpleSparseMatrix K = op1.K+op2.K;

			return new NoisyLinearEquationSet(op1.Source, K);
		}
	
		public static NoisyLinearEquationSet operator-(NoisyLinearEquationSet op1, NoisyLinearEquationSet op2)
		{
			if(op1.Source != op2.Source)
				throw new ArgumentException("Source mismatch");

			SimpleSparseMatrix K = op1.K-op2.K;

			return new NoisyLinearEquationSet(op1.Source, K);
		}


		public static NoisyLinearEquationSet operator*(SimpleSparseMatrix op1, NoisyLinearEquationSet op2)
		{
			if(op1.Width != op2.K.Height) throw new ArgumentException("Size mismatch");

			SimpleSparseMatrix K = op1 * op2.K;
			
			return new NoisyLinearEquationSet(op2.Source, K);
		}

		public static NoisyLinearEquationSet operator*(NoisyLinearEquationSet op1, SimpleSparseMatrix op2)
		{
			// Conjugates op2 by A, then applies the result to op1 through the matrix-times-set
			// operator.
			SimpleSparseMatrix newK = op1.A * op2 * op1.A.Inverse;

			return newK * op1;
		}

		#endregion Operators

		public static bool CheckSuperficialValidity(NoisyLinearEquationSet equationSet)
		{
			if(equationSet.A.ContainsInvalidValue) 
				return false;
			
			if(equationSet.V.ContainsInvalidValue) 
				return false;
			
			return true;
		}
	
	}
}
