namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Gives an integral weight out of a convolution able function.
	/// </summary>
	public class IntegralSplineWeight : ISplineWeight, ISymmetricFunction
	{
		
		private const int PreIntegrationLength=8192;
		private const int SubSteps=8;
		private const double PreIntegrationStep=1/(double)(PreIntegrationLength);
		
		private ISymmetricFunction fn;
		private double[] preIntegratedTable;
		private double normScale;

		/// <summary>
		/// Constructor taking the function as parameter.
		/// </summary>
		/// <param name="fn"></param>
		public IntegralSplineWeight(ISymmetricFunction fn)
		{
			this.fn=fn;
			PreIntegrate();
		}
		
		// Use Simpsons rule during preintegral table creation.
		private void PreIntegrate()
		{
			preIntegratedTable=new double[PreIntegrationLength+1];
			double stepSize=SubSteps*PreIntegrationLength;
			double ooStepSize=1/(2*stepSize);
			double sum=0;

			// Integrates from 1 down to 0, so table[i] holds the integral of fn from i/8192 to 1
			// in 8 Simpson substeps.
			for(int step=PreIntegrationLength;--step>=0;)
			{
				
				for(int fine=SubSteps;--fine>=0;)
				{
					int index=step*SubSteps+fine;
					double p=index/stepSize;
					double n=(index+1)/stepSize;
					double x=(p+n)*0.5;
					double mt=fn.Evaluate(p);
					double pt=fn.Evaluate(n);
					double st=fn.Evaluate(x);
					double ib=(4*st+pt+mt)*ooStepSize/3;
					sum+=ib;
					
				}
				preIntegratedTable[step]=sum;
			}
			
			// Scaled so that the integral over [0,1] is 0.5; the last entry is left unscaled but
			// is integral 0 anyway.
			normScale=0.5/preIntegratedTable[0];
			for(int i=0;i<PreIntegrationLength;i++)
				preIntegratedTable[i]*=normScale;
		}

		/// <summary>
		/// Gets the length of the whole spline.
		/// </summary>
		public int NumPoints 
		{
			get { return 4; }
		}

		private double EvaluatePreIntegral(double x)
		{
			if(x>= 1)
				return 0;
			
			// Precondition is x at least 0; x below 1 keeps i+1 within the 8193-entry table.
			int i=(int)(x*(PreIntegrationLength));
			double l=preIntegratedTable[i];
			double h=preIntegratedTable[i+1];
			double step=x-(double)i/(PreIntegrationLength);
			double v=l+(h-l)*step/PreIntegrationStep;
			return v;
		}
		/// <summary>
		/// Gets the weight of point index given x.
		/// </summary>
		public double GetWeight(double x, int index)
		{
			double old=x-index;
			if(old<0)
				old=-old;

			// After the absolute value, only the upper bound can take effect.
			if(old<=-2 || old>=2)
				return 0;

			double tmp;
			// Weight is 0.5 at distance 0 and goes smoothly to 0 at distance 2, symmetric in the
			// offset.
			if(old>1)
				tmp=EvaluatePreIntegral(old-1);
			else
				tmp=1.0-EvaluatePreIntegral(1.0-old);
			return tmp*0.5;
		}
		/// <summary>
		/// Gets the derivative of the weight of point index with respect to x.
		/// </summary>
		public double GetDWeightDX(double x, int index)
		{
			double old=x-index;

			if(old<=-2 || old>=2)
				return 0;

			double tmp;
			if(old<0)
			{
				tmp=fn.Evaluate(old+1);
			}
			else
			{
				tmp=-fn.Evaluate(old-1);
			}

			return tmp*normScale*0.5;
		}
		
		/// <summary>
		/// Method that returns from the pre-calculated weight calculated values supporst symmetric  weights.
		/// </summary>
		public double Evaluate(double x)
		{
			return GetWeight(x*2,0);
		}
	}
}
