namespace GaltaVan.DataSets
{
	using System;
	
	/// <summary> Utility class used to create datasets from streams. It uses the heritage of
	/// empty/new datasets to determine which class to instantiate. The heritage of any
	/// new dataset will be a single entry with a single element, the dataset topmost
	/// type. The StreamableFactory maintains a mapping from dataset top types to reflection
	/// constructors which it uses to call constructor for a given top type.
	/// </summary>
    public class StreamableFactory
    {
        private System.Collections.Hashtable constructorHashtable = new System.Collections.Hashtable();

        public DataSetStreamable create(DataSet dataset)
        {
            try
            {
                Heritage heritage = dataset.getHeritage();

                if (heritage == null)
                {
                    throw new DataSetException("DataSet had no heritage");
                }
                else if (heritage.getHeritageSize() < 1)
                {
                    throw new DataSetException("DataSet had no type");
                }

                // Only the first heritage entry, the topmost type, selects the constructor.
                String topType = heritage.getSuperclassType(0);
                System.Reflection.ConstructorInfo constructor = (System.Reflection.ConstructorInfo)
                    constructorHashtable[topType];

                if (constructor == null)
                {
                    throw new DataSetException("Unknown type: \"" + topType + "\"");
                }

                Object[] parameters = new Object[1];

                parameters[0] = dataset;

                // The constructor receives the data set itself as its one argument.
                Object obj = constructor.Invoke(parameters);
                return (DataSetStreamable) obj;
            }
            catch (Exception ex)
            {
                GaltaVan.Util.Unexpected.exception(ex);
                return null;
            }
        }

        /// <summary>Adds a top type class to the constructorHashTable so that the
        /// factory can invoke it when a dataset with a matching heritage is got. The
        /// heritage consists of a single element containing the type name.
        /// 
        /// Classes with a constructor that takes a single DataSet argument are checked to
        /// this constructor, all other classes are silently omitted. This way all
        /// DataSetStreamable classes can be registered without worrying about their
        /// constrcutors.
        /// 
        /// </summary>
        /// <param name="streamableClass">
        /// The class to register.
        /// </param>
        /// <param name="name">
        /// The type name to use for the class
        /// </param>
        public void register(System.Type streamableClass, String name)
        {
            try
            {
                System.Type[] parameterTypes = new System.Type[1];
                parameterTypes[0] = typeof(DataSet);

                System.Reflection.ConstructorInfo constructor = streamableClass.GetConstructor(
                    parameterTypes);

                // Classes without a public constructor taking a DataSet are skipped silently, so
                // registering every streamable class is harmless.
                if (constructor == null)
                {
                    return;
                }

                // Registering the same name again replaces the earlier constructor.
                constructorHashtable[name] = constructor;
            }
            catch (Exception ex)
            {
                GaltaVan.Util.Unexpected.exception(ex);
            }
        }
    }
}
