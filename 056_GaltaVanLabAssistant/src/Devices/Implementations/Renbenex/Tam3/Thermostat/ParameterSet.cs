/*
 * A ParameterSetBuilder collects named double values in insertion order and produces a
 * ParameterSet. The set is an array of read-only key/value Parameter objects, searched linearly by
 * key. The set answers lookups, lists its keys, hands out copies of its array, and compares with
 * other sets by key and value regardless of order.
 */
#region Using directives
using System;

using System.Text;
#endregion
using System;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class ParameterSetBuilder
	{
		/// <summary>
		/// Only Add writes to this list and it adds only Parameter objects, which lets ToArray with
		/// typeof(Parameter) succeed.
		/// </summary>
		private System.Collections.ArrayList parameters = new System.Collections.ArrayList();

		//---------------------------------------------------------------------
		public void Add(String key, double val)
		{
			Parameter p = new Parameter(key, val);
			parameters.Add(p);
		}
        //---------------------------------------------------------------------        
        public ParameterSet GetParameterSet()
        {
            // Each call makes a new array, so adding more after a set is produced leaves earlier
            // sets unchanged.
            Parameter[] parray = (Parameter[])parameters.ToArray(typeof(Parameter));
            return new ParameterSet(parray);
        }

    }
    //-----------------------------------------------------------------------------------------------
    //-----------------------------------------------------------------------------------------------

    [Serializable]
    public class ParameterSet
    {
        private Parameter[] parameters;

        //-------------------------------------------------------------------------
        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="parameters">Parameters</param>
        public ParameterSet(params Parameter[] parameters)
            : base()
        {
            // Stores the caller's array itself, so changing that array later changes this set.
            this.parameters = parameters;
        }
        //-------------------------------------------------------------------------
        public double this[String key]
        {
            get
            {
                // Linear search with ordinal String.Equals. With duplicate keys the first one
                // wins, and a missing key throws ArgumentException rather than returning a
                // default.
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (String.Equals (key, parameters[i].Key))
                    {
                        return parameters[i].Value;
                    }
                }
                throw new ArgumentException("No parameter with the given key could be found");
            }
        }
        //-------------------------------------------------------------------------
        public bool HasParameter(String key)
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                // Uses the same first-match search as the indexer, so a true result means the
                // indexer will not throw for that key.
                if (String.Equals(key, parameters[i].Key))
                {
                    return true;
                }
            }
            return false;
        }
        //-------------------------------------------------------------------------
        public Parameter[] Parameters
        {
            get
            {
                // A shallow copy: the caller gets its own array but the same Parameter objects,
                // which cannot be modified.
                return (Parameter[])this.parameters.Clone();
            }
        }

        //-------------------------------------------------------------------------
        public String[] Keys
        {
            get
            {
                String[] keys = new String[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    keys[i] = parameters[i].Key;
                }
                return keys;
            }
        }

        //-------------------------------------------------------------------------
        public override bool Equals(Object obj)
        {
            // A null obj returns false.
            if (obj == null || obj.GetType() != this.GetType())
                return false;

            ParameterSet other = (ParameterSet)obj;

            Parameter[] otherParameters = other.Parameters;
            // The keys come from this set and the count from the other set. Equal lengths, plus
            // every key of this set found in the other with an equal value, make the sets equal;
            // for example, {a:1,b:2} equals {b:2,a:1}.
            String[] otherKeys = this.Keys;

            if (otherKeys.Length != otherParameters.Length)
                return false;

            for (int i = 0; i < otherKeys.Length; i++)
            {
                String key = otherKeys[i];

                if (!other.HasParameter(key))
                    return false;

                double value1 = other[key];
                double value2 = this[key];

                // Values are compared with !=, so a NaN value never matches.
                if (value1 != value2)
                    return false;
            }
            return true;
        }
        //-------------------------------------------------------------------------
        public override int GetHashCode()
        {
            // Summing per-parameter hashes ignores order, matching Equals, so reordered sets hash
            // alike.
            int res = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                Parameter parameter = parameters[i];
                res += parameter.Key.GetHashCode() + parameter.Value.GetHashCode();
            }
            return res;
        }

        //-------------------------------------------------------------------------
        public override String ToString()
        {
            StringBuilder strb = new StringBuilder();

            for (int i = 0; i < parameters.Length; i++)
            {
                // Each entry is written as key, colon, tab, value, with no separator between
                // entries, as in "a:\t1b:\t2".
                strb.Append(parameters[i].Key + ":\t" + parameters[i].Value);
            }

            return strb.ToString();
        }
    }

    //-----------------------------------------------------------------------------------------------
    //-----------------------------------------------------------------------------------------------

    [Serializable]
    public class Parameter
    {
        /// <summary>
        /// Both fields are readonly, so a Parameter cannot change after construction.
        /// </summary>
        public readonly String Key;
        public readonly double Value;
        //-------------------------------------------------------------------------
        public Parameter(String key, double val)
        {
            this.Key = key;
            this.Value = val;
        }
    }

}
