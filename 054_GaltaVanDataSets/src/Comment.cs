/*
 * A DataSet kind registered under the name "Comment". Every instance shares the one static
 * CommentType. Both the default and the stream constructor set block type 2. Streams are read
 * through CommentType.readValue, which calls the protected stream constructor. registerType hands
 * that type to DataTypeManager.
 */
using System;
using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	[Serializable]
    public class Comment : DataSet
    {
        /// <summary>
        /// The one type object shared by registration, getCommentType and every instance's base
        /// constructor.
        /// </summary>
        static private CommentType type = new CommentType();

        public Comment(): base(type)
        {
            setBlockType(2);
        }

        protected Comment(DatasetInputStream input, CreationContext context) : base(type, input, context, false)
        {
            setBlockType(2);
            read(input, context);
        }

        protected Comment(Comment src) : base(src) { }

        protected override Value cloneMe()
        {
            return new Comment(this);
        }

		public static void registerType()  {
			DataTypeManager.register(type);
		}

        public static CommentType getCommentType() {
            return type;
        }
        public class CommentType : DataSetType
        {
            internal CommentType() : base("Comment") {}

            protected internal override Value readValue(DatasetInputStream input, CreationContext context)
            {
                return new Comment(input, context);
            }
        }
    }
}
