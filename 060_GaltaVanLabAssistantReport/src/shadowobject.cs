/*
 * A layout object that records the object casting it, by handled name, and an offset, and
 * round-trips both through a DataSet on top of the base layout fields.
 */
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Report
{
    public class ShadowObject : LayoutObject
    {
        internal HandledName nameCaster = null;
        internal double shadowOffset;

        public ShadowObject()
        {
        }

        public ShadowObject( DataSet shadowData ) : base( shadowData )
        {
            string str;
            str = shadowData.getString( "nameCaster" );
            // A missing nameCaster leaves the field null; when written, a null caster is stored as
            // a null string, so null survives the round trip.
            if( str != null )
                nameCaster = NamingThreadContext.getHandledName( str );
            shadowOffset = shadowData.getRawFloat("shadowOffset");
        }

        protected override DataSet toDataSet( string className )
        {
            DataSet dataSet = base.toDataSet( className );
            dataSet.setString( "nameCaster", ( nameCaster != null )? nameCaster.getName() : null );
            dataSet.setFloat("shadowOffset", shadowOffset);
            return dataSet;
        }

        protected override DataSet toDataSet()
        {
            return toDataSet( "ShadowObject" );
        }
    }
}
