/*
 * Lets hashtables compare Value objects by their current content instead of by identity. Each call
 * wraps the values in type-specific proxies chosen by the value's type code. Each proxy copies the
 * content once at creation and compares copies. Values whose type code is not in the factory's
 * list raise ArgumentException.
 */
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.DataSets.Logger
{
    /// <summary>
    /// Base proxy; keeps the value and the DataType read at construction, which the subclasses
    /// compare.
    /// </summary>
    public class PrimitiveValueProxy {

        GaltaVan.DataSets.Value val;
        DataType type;

        protected PrimitiveValueProxy(GaltaVan.DataSets.Value val) {
            this.val = val;
            type = val.DataType;
        }

        public GaltaVan.DataSets.Value Value {
            get {
                return val;
            }
        }

        protected GaltaVan.DataSets.DataType DataType {
            get {
                return type;
            }
        }
    }

    public class PrimitiveValueProxyFactory {
        
        public static PrimitiveValueProxy CreateProxy(GaltaVan.DataSets.Value val) {
            // Type codes 16, 17 or 18, 19 and 20 map to integer, float, boolean and string
            // proxies; any other code throws.
            int t = val.getType().Type;

            switch(t) {
                case 19: return new BooleanValueProxy((BooleanValue)val);
                case 17:
                case 18: return new FloatValueProxy((FloatValue)val);
                case 16: return new IntegerValueProxy((IntegerValue)val);
                case 20: return new StringValueProxy((StringValue)val);
                default: throw new System.ArgumentException("The given Value is not 'primitive'");
            }


        }
    }

	
	class BooleanValueProxy : PrimitiveValueProxy {
        CBoolean cBool;


        internal BooleanValueProxy(GaltaVan.DataSets.BooleanValue val) : base(val) {
            // A copy of the value at this moment; later changes to the Value do not show up in
            // this proxy.
            cBool = val.Get();
        }


        /// <summary>
        /// Fixed hashes for null, false and true. Equals ignores DataType, unlike the other
        /// proxies.
        /// </summary>
        public override int GetHashCode() {
            if(cBool == null)
                return 32234;
            if(!cBool.Value)
                return 213123;
            else
                return 6654456;

        }

        public override bool Equals(object obj) {
            if(!(obj is BooleanValueProxy))
                return false;

            BooleanValueProxy v = (BooleanValueProxy)obj;

            // object.Equals treats two nulls as equal and null against non-null as unequal.
            return object.Equals(cBool,v.cBool);
        }
    }

    class FloatValueProxy : PrimitiveValueProxy {
        DoubleEx cDouble;

        internal FloatValueProxy(GaltaVan.DataSets.FloatValue val) : base(val) {
            cDouble = val.Get();
        }


        public override int GetHashCode() {
            // All invalid doubles share one hash, so they land in the same bucket and DoubleEx's
            // == operator decides equality.
            if(!cDouble.Valid)
                return 987324;
            else 
                return cDouble.GetHashCode();
        }

        public override bool Equals(object obj) {
            if(!(obj is FloatValueProxy))
                return false;

            FloatValueProxy v = (FloatValueProxy)obj;
            // Float proxies also need the same DataType, so equal numbers stored under different
            // data types are unequal.
            if(DataType != v.DataType)
                return false;
            return v.cDouble == cDouble;
        }


    }

    class IntegerValueProxy : PrimitiveValueProxy {
        CInteger cInteger;

        internal IntegerValueProxy(GaltaVan.DataSets.IntegerValue val) : base(val) {
            cInteger = val.Get();
        }

        public override int GetHashCode() {
            if(cInteger == null)
                return 4324324;
            return cInteger.GetHashCode();
        }

        public override bool Equals(object obj) {
            if(!(obj is IntegerValueProxy))
                return false;

            IntegerValueProxy v = (IntegerValueProxy)obj;
            if(DataType != v.DataType)
                return false;
            return CInteger.areEqual(cInteger,v.cInteger);
        }


    }

    class StringValueProxy : PrimitiveValueProxy {
        string str;

        internal StringValueProxy(GaltaVan.DataSets.StringValue val) : base(val) {
            str = val.Get();
        }

        public override int GetHashCode() {
            if(str == null)
                return 939385;
            return str.GetHashCode();
        }

        public override bool Equals(object obj) {
            if(!(obj is StringValueProxy))
                return false;

            StringValueProxy v = (StringValueProxy)obj;
            if(DataType != v.DataType)
                return false;

            // The static string.Equals makes two null strings equal.
            return string.Equals(str, v.str);
        }
    }

    public class PrimitiveValueComparer : System.Collections.IEqualityComparer {
        #region IEqualityComparer Members

        /// <summary>
        /// The hash comes from the current content, so a Value used as a key must not change while
        /// it is stored, or lookups will miss it.
        /// </summary>
        int System.Collections.IEqualityComparer.GetHashCode(object obj) {
            Value val = (Value)obj;
            PrimitiveValueProxy p = PrimitiveValueProxyFactory.CreateProxy(val);
            return p.GetHashCode();
        }

        bool System.Collections.IEqualityComparer.Equals(object obj1, object obj2) {
            // Same reference returns true before any proxy is built, so a non-primitive Value
            // compared with itself does not throw.
            if(obj1 == obj2)
                return true;

            Value val1 = (Value)obj1;
            Value val2 = (Value)obj2;
            PrimitiveValueProxy p1 = PrimitiveValueProxyFactory.CreateProxy(val1);
            PrimitiveValueProxy p2 = PrimitiveValueProxyFactory.CreateProxy(val2);

            // Proxies of different classes compare unequal, because each Equals first checks the
            // other object's class.
            bool b = p1.Equals(p2);
            return b;
        }

        #endregion
    }
}
