using System;

using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// Implements the access to the root references within the application
	/// </summary>
	/// 
	/// <remarks>
	/// This is an abstract class which is supposed to be implemented in the
	/// CMS to return the appropriate references. 
	/// 
	/// The static method <see cref="Current">Current</see> is used to
	/// get a reference to the object performing the actual retrieval
	/// om the root references. 
	/// </remarks>
	/// 
	public abstract class RootReferencesRetriever
	{
		private static RootReferencesRetriever current;

		/// <summary>
		/// Returns all root references for devices
		/// </summary>
		public abstract RootReference[] GetDeviceRootReferences();

		/// <summary>
		/// Returns all root references for experiments
		/// </summary>
		public abstract RootReference[] GetExperimentRootReferences();

		/// <summary>
		/// Returns all root references for documents
		/// </summary>
		public abstract RootReference[] GetDocumentRootReferences();

		/// <summary>
		/// The current RootReferenceRetriever.
		/// </summary>
		/// <value>Returns the Current RootReferenceRetriever</value>
		/// 
		/// <remarks>
		/// This should normally be inititalize
		/// by the program instatiating LabAssistant.
		/// </remarks>
		public static RootReferencesRetriever Current
		{
			get
			{
				// Reading Current before Init has been called throws, so callers fail loudly
				// rather than receive null.
				if (current == null)
				{
					throw new InvalidOperationException(
						"Current RootReferencesRetriever has not been initialized.");
				}
				return current;
			}
		}
		/// <summary>
		/// Initializes the <see cref="Current">Current</see> instance.
		/// </summary>
		public static void Init(RootReferencesRetriever current)
		{
			// Init may succeed only once per process; a second call throws even when it passes the
			// same instance.
			if (RootReferencesRetriever.current != null)
			{
				throw new InvalidOperationException(
					"Cannot initialize the RootReferencesRetriever twice.");
			}
			RootReferencesRetriever.current = current;
		}

		/// <summary>
		/// Returns all root references in the document
		/// </summary>
		public virtual RootReference[] GetAllRootReferences()
		{
			RootReference[] docRefs = GetDocumentRootReferences();
			RootReference[] expRefs = GetExperimentRootReferences();
			RootReference[] devRefs = GetDeviceRootReferences();

			// The result holds document references first, then experiment, then device references,
			// each block in the order its getter returned it. For example, 2, 1 and 3 entries give
			// an array of 6 with devices at indexes 3 to 5.
			RootReference[] rootReferences = 
				new RootReference[docRefs.Length + expRefs.Length + devRefs.Length];

			// Each copy starts where the previous block ended, so the three copies must stay in
			// this order.
			int index = 0;
			Array.Copy(docRefs, 0, rootReferences, index, docRefs.Length);
			index += docRefs.Length;
			Array.Copy(expRefs, 0, rootReferences, index, expRefs.Length);
			index += expRefs.Length;
			Array.Copy(devRefs, 0, rootReferences, index, devRefs.Length);

			return rootReferences;

		}

	}
}
