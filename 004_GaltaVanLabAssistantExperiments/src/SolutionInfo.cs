namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>Contains information about a solution.</summary>
	[System.Serializable]	
	public class SolutionInfoCollection : InfoCollection
	{
        /// <summary>Constructs a SolutionInfoCollection.</summary>
		public SolutionInfoCollection()
			: this( "solution" )
		{
		}


		/// <summary>Constructs a SolutionInfoCollection.</summary>
		/// <param name="name">Resource key for the collection's name.</param>
		protected SolutionInfoCollection( string name )
			: base( name )
		{
			// These three floats must exist before addMutuallyExclusiveValues below, which looks
			// each one up.
			addFloat( "volume", "l" );
			addFloat( "mass", "g" );
			addFloat( "amount", "mol" );
			addString( "name" );

			// Volume, mass and amount form one group, with "volume" (index 0) active by default.
			addMutuallyExclusiveValues( new string[] { "volume", "mass", "amount" }, 0 );

			addString( "id" );

			addInfoCollectionVector( "reactants", typeof( ReactantInfoCollection ) );

			addInfoCollection( "solution", typeof( SolutionWithoutReactantsInfoCollection ) );

			// The string field is 3 rows high and gets a column count of -1.
			addString( "additionalInfo", -1, 3 );
		}

		/// <summary>Creates an SolutionInfoCollection from the given serialization info/</summary>
		/// <param name="info">Info.</param>
		/// <param name="context">Serialization context.</param>
		protected SolutionInfoCollection( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context )
			: base( info, context )
		{ }
	}


	/// <summary>Contains information about a solution.</summary>
	[System.Serializable]
	public class SyringeSolutionInfoCollection : SolutionInfoCollection
	{
		/// <summary>Creates a new SyringeSolutionInfoCollection.</summary>
		public SyringeSolutionInfoCollection()
			: base( "syringeSolution" )
		{
			// remove also deletes these keys from the mutually exclusive group. Once all three are
			// gone, the empty group and the group list are dropped.
			remove( "volume" );
			remove( "mass" );
			remove( "amount" );
		}

		/// <summary>Creates an SyringeSolutionInfoCollection from the given serialization info.</summary>
		/// <param name="info">Info.</param>
		/// <param name="context">Serialization context.</param>
		protected SyringeSolutionInfoCollection( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context )
			: base( info, context )
		{ }
	}
}
