/*
 * Holds a named anchor together with a box position and moves it to and from a DataSet. The
 * DataSet constructor reads the "position" integer back into the enum. toDataSet adds that integer
 * to the dataset made under the tag "BoxAnchorData:AnchorData".
 */
using System;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.DataSets; 
using GaltaVan.WinInterop;

namespace GaltaVan.LabAssistant.Report
{ 
	public class BoxAnchorData: AnchorData
	{
		public BoxAnchorPosition position;
		
		public BoxAnchorData(String name, BoxAnchorPosition position, NamingContext namingContext): base ( name, namingContext )
		{
			this.position = position;
		}
		
		public BoxAnchorData(HandledName name, BoxAnchorPosition position): base ( name )
		{
			this.position = position;
		}
		public BoxAnchorData(DataSet dataset) : base ( dataset )
		{
			position = (BoxAnchorPosition)dataset.getRawInteger("position");
		}
    
		override public DataSet toDataSet()
		{
			DataSet dataset = toDataSet("BoxAnchorData:AnchorData");
            dataset.setInteger("position", (int) position);
            return dataset;
		}
	};
    
}
