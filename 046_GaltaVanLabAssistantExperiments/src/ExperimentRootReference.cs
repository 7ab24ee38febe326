/*
 * A document root reference for an experiment results document that records the experiment id and,
 * when it holds no document, takes the current document from the client cache.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments {
    [Serializable()]
    public class ExperimentRootReference : DocumentRootReference {

        private ExperimentControllerClientCache clientCache;
        private Guid experimentId;

        internal ExperimentRootReference(ExperimentControllerClientCache clientCache, ExperimentResultsDocument document,
            bool trackDocument)
            : base(document, trackDocument) {
            this.clientCache = clientCache;
            this.experimentId = clientCache.ExperimentId;
        }

        public override string Name {
            get {
                lock (this) {
                    return base.Name;
                }
            }
        }

        public Guid ExperimentId {
            get {
                return experimentId;
            }
        }

        /// <summary>
        /// When no document is held and a cache exists, this adopts the cache's document and skips
        /// the base update; otherwise the base logic runs. It locks the same object as Name.
        /// </summary>
        protected override void UpdateDocumentRoot() {
            lock (this) {
                if (this.Document == null && clientCache != null) {
                    SetDocument(clientCache.ExperimentDocument);
                    return;
                }
            }
            base.UpdateDocumentRoot();
        }

        /// <summary>
        /// Raises ValuesChanged so that listeners refresh the values they show for this reference.
        /// </summary>
        internal void ExperimentMoved() {
            this.OnValuesChanged(EventArgs.Empty);
        }
    }
}
