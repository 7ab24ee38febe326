/*
 * Layout info that only points to a master object by handled name, stored as the string
 * nameOfMaster. RTFSlaveInfo reuses this and differs only in the class name passed to the new
 * DataSet.
 */
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Report
{
    public class SlaveObjectInfo : LayoutObjectInfo
    {
        private HandledName nameOfMaster;

        internal SlaveObjectInfo( HandledName nameOfMaster )
        {
            this.nameOfMaster = nameOfMaster;
        }

        internal SlaveObjectInfo( DataSet dataset )
        {
            // The stored master name is resolved to a HandledName through NamingThreadContext.
            nameOfMaster = NamingThreadContext.getHandledName( dataset.getString( "nameOfMaster" ) );
        }

        internal HandledName NameOfMaster
        {
            get { return nameOfMaster; }
        }

        protected virtual DataSet toDataSet( string className )
        {
            DataSet dataSet;
            dataSet = new DataSet( className );
            // nameOfMaster must be non-null here, because getName is called on it directly.
            dataSet.setString( "nameOfMaster", nameOfMaster.getName() );

            return dataSet;
        }

        public override DataSet toDataSet()
        {
            return toDataSet( "SlaveObjectInfo" );
        }
    }

    public class RTFSlaveInfo : SlaveObjectInfo
    {
        internal RTFSlaveInfo( HandledName nameOfMaster ) : base( nameOfMaster )
        {}

        internal RTFSlaveInfo( DataSet data ) : base( data )
        {}

        public override DataSet toDataSet()
        {
            return toDataSet( "RTFSlaveInfo" );
        }
    }
}
