/*
 * Pairs an Atom with its Count; both fields are public and writable.
 */
namespace GaltaVan.LabAssistant.Analysis.ChemModel {
   public class CountedAtom {
      public Count count;
      public Atom atom;
      public CountedAtom(Count count,Atom atom) {
         this.count=count;
         this.atom=atom;
      }
}
}
