/*
 * Raises the order of a source spline weight by one by convolving it with a box of width one, and
 * tabulates the result once in the constructor. PreIntegrate fills a weight table and a derivative
 * table on a 1/8192 grid over half the new support. GetWeight and GetDWeightDX then read these
 * tables through linear interpolation.
 */
namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Prefitered spline
	/// </summary>
	public class OrderAddSplineWeight : ISplineWeight
	{
		
		private const int PreIntegrationLength=8192;
		private const int SubSteps=8;
		private const double PreIntegrationStep=1/(double)(PreIntegrationLength);
		
		private ISplineWeight sourceWeight;
		
		private int nSourcePoints;

		private double[] preIntegratedTableWeight;
		private double[] preIntegratedTableDWeight;

		/// <summary>
		/// Half-width of the widened support. A source with 4 points gives (4+1)/2 = 2.5, so the
		/// tables cover offsets from 0 to 2.5.
		/// </summary>
		private double tableRadius;

		/// <summary>
		/// Constructor taking a wighted spline as a parameter.
		/// </summary>
		/// <param name="sourceWeight"></param>
		public OrderAddSplineWeight(ISplineWeight sourceWeight)
		{
			this.sourceWeight=sourceWeight;
			nSourcePoints=sourceWeight.NumPoints;
			tableRadius=(nSourcePoints+1)/(double)2;
			PreIntegrate();
		}
		
		private void PreIntegrate()
		{
			// A radius of 2.5 gives 20480 cells. The extra entry lets interpolation read i+1 at
			// the last cell.
			int tableLength=(int)(PreIntegrationLength*tableRadius);
			preIntegratedTableWeight=new double[tableLength+1];
			preIntegratedTableDWeight=new double[tableLength+1];

			double stepSize=SubSteps*PreIntegrationLength;
			double ooStepSize=1/(2*stepSize);
			double sum=0;
			double dSum=0;
			
			// Integrates inward from the outer edge, so the tables are zero at the edge. Each
			// entry is stored before its own cell's samples are added, and holds the accumulated
			// difference w(t-0.5)-w(t+0.5) from that offset outward.
			for(int step=tableLength;--step>=0;)
			{
				preIntegratedTableWeight[step]=sum;
				preIntegratedTableDWeight[step]=dSum;
				
				for(int fine=SubSteps;--fine>=0;)
				{
					int index=step*SubSteps+fine;
					double p=index/stepSize;
					double x=p-0.5;
					double n=p+0.5;
					double xme=x-PreIntegrationStep;
					double nme=n-PreIntegrationStep;

					double mmTab=sourceWeight.GetWeight(xme,0);
					double mTab=sourceWeight.GetWeight(x,0);
					double pmTab=sourceWeight.GetWeight(nme,0);
					double pTab=sourceWeight.GetWeight(n,0);
					
					// Each side averages two samples taken one coarse step apart. ooStepSize is
					// half of the fine step 1/65536, so each pair counts as one fine step.
					sum+=(mTab+mmTab-(pTab+pmTab))*ooStepSize;

					double mmDTab=sourceWeight.GetDWeightDX(xme,0);
					double mDTab=sourceWeight.GetDWeightDX(x,0);
					double pmDTab=sourceWeight.GetDWeightDX(nme,0);
					double pDTab=sourceWeight.GetDWeightDX(n,0);
					
					dSum+=(mDTab+mmDTab-(pDTab+pmDTab))*ooStepSize;

				}
				
			}
			
			// The derivative of this even weight is odd, so its value at the centre is forced to
			// zero.
			preIntegratedTableDWeight[0]=0;
		}

		/// <summary>
		/// Gets the length of the whole spline.
		/// </summary>
		public int NumPoints 
		{
			get { return nSourcePoints+1; }
		}

		/// <summary>
		/// negFlip mirrors negative offsets: 1 keeps the weight even, and -1 makes the derivative
		/// odd.
		/// </summary>
		private double EvaluateIntegTable(double x, int index, double[] integTable, double negFlip)
		{
			double old=x-index;
			
			double negMul=1;
			if(old<0)
			{
				old=-old;
				negMul=negFlip;
			}
			
			// An offset of 1.25 gives oldScaled 10240, i 10240 and step 0, so that entry is
			// returned as it is. Offsets at or past the last cell give 0.
			double oldScaled=old*(PreIntegrationLength);
			int i=(int)(oldScaled);
			if(i+1>=integTable.Length)
				return 0;
			double l=integTable[i];
			double h=integTable[i+1];
			double step=oldScaled-i;
			double v=l+(h-l)*step;
			return v*negMul;
		}
		/// <summary>
		/// Gets the weight of point index given x.
		/// </summary>
		public double GetWeight(double x, int index)
		{
			return EvaluateIntegTable(x,index,preIntegratedTableWeight,1);
		}
		/// <summary>
		/// Gets the derivative of the weight with respect to x.
		/// </summary>
		public double GetDWeightDX(double x, int index)
		{
			return EvaluateIntegTable(x,index,preIntegratedTableDWeight,-1);
		}
	}
}
