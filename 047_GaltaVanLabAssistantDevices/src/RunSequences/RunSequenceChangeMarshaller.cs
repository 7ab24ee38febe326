using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	/// <summary>
	/// Marshals changes of a <see cref="RunSequence"/>.
	/// </summary>
	public class RunSequenceChangeMarshaller : ServerSponsoredMbrObject
	{
		#region Constructors

		/// <summary>
		/// Creates a RunSequenceChangeMarshaller.
		/// </summary>
		/// <param name="sequence">The RunSequence whose changes should be marshalled.</param>
		public RunSequenceChangeMarshaller( RunSequence sequence )
		{
			// Throws whenever a null sequence is passed, so this constructor only returns when
			// sequence is non-null.
			if( sequence == null )
				throw new ArgumentNullException( "sequence" );

			this.m_sequence = sequence;
		}

		#endregion // Constructors

		#region Private fields

		/// <summary>
		/// The sequence whose changes are marshalled.
		/// </summary>
		private RunSequence m_sequence;

		#endregion // Private fields
	}
}
