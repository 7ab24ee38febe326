/*
 * Keeps an ordered list of time sections for a table and stores it in the table's info data set
 * under "sections". TableSectionsValue holds the TableSection array and sets itself as the owner
 * of each section. It also subscribes a Subscriber to each section, which turns any section change
 * into flagModified. For storage, the list is converted to and from a VectorValue of constant data
 * sets holding start, end, type and name. A section with no end of its own takes its end from the
 * next section's start or from the table's last time value. Sections also keep baseline functions
 * per table, which are not part of the stored form.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.DataSets
{
	[Serializable]
	public sealed class TableSectionsValue : WrappedValue
	{
		private sealed class Subscriber : TableSection.ChangeSubscriber
		{
			private TableSectionsValue owner;

			internal Subscriber(TableSectionsValue owner)
			{
				this.owner = owner;
			}
			
			public void sectionChanged(TableSection tableSection)
			{
				owner.flagModified();
			}
		}
		
		private static DataType type = new WrappedType("TableSectionsValue", typeof(TableSectionsValue));

		private TableSection[] tableSections;
		private Subscriber subscriber;
		
		/// <summary>
		/// True only when the info data set exists and its "sections" entry is a
		/// TableSectionsValue; nothing is created.
		/// </summary>
		public static bool tableHasSections(TableValue table)
		{
			return table.getInfo() != null && 
			       table.getInfo().getValueWeak("sections") is TableSectionsValue;
		}
		
		public static bool tableCanHaveSections(TableValue table)
		{
			// Needs a time column and at least one float column.
			return TableInfoDistiller.hasTimeColumn(table) && TableInfoDistiller.findFloatColumns(table).Length > 0;
		}

		/// <summary>
		/// Returns the existing list if there is one. Otherwise, when create is set and the table
		/// has a time column, it adds an empty list to the info data set under a write lock. In
		/// every other case, and after a DataSetException, it returns null.
		/// </summary>
		public static TableSectionsValue getSectionsFromTable(TableValue table, bool create)
		{
			try
			{
				// The read lock is released before the write lock used for creation is taken.
				using (table.lockNonRecursive(LockType.READ))
				{
					if (table.getInfo() != null && table.getInfo().getValueWeak("sections") is TableSectionsValue)
						return (TableSectionsValue)table.getInfo().getValueWeak("sections");
				}
				if (create)
				{
					TableInfoDistiller.ColumnInfo timeColumn = TableInfoDistiller.findTimeColumn(table);
					if (timeColumn != null)
					{
						TableSection[] sections = new TableSection[0];
						TableSectionsValue newSections = new TableSectionsValue(sections);
						using (table.lockNonRecursive(LockType.WRITE))
						{
							table.createInfo().addValue(newSections, "sections");
						}
						return newSections;
					}
				}
			}
			catch (DataSetException x)
			{
				Unexpected.exception(x);
			}
			return null;
		}
		
		public static void setTableSections(TableValue table, TableSectionsValue sections)
		{
			AcquiredLock l = table.Lock(LockType.WRITE);
			try
			{
				DataSet info = table.createInfo();
				info.replaceValue(sections, "sections");
			}
			finally
			{
				if (l != null) l.Dispose();
			}
		}
		
		public int getNumSections()
		{
			return tableSections.Length;
		}
		
		public TableSection Get(int index)
		{
			return tableSections[index];
		}
		
		/// <summary>
		/// The index must already be in range. The new section is given its owner before the old
		/// section is released, so setting the same section again keeps its owner. A section owned
		/// by another list makes the Owner assignment throw before the array is changed.
		/// </summary>
		public void Set(int index, TableSection section)
		{
			AcquiredLock l = base.Lock(LockType.WRITE);
			try
			{
				flagModified();
				
				section.Owner = this;
				
				TableSection oldSection = tableSections[index];
				if (oldSection != null)
				{
					oldSection.Owner = null;
					oldSection.removeChangeSubscriber(subscriber);
				}
				tableSections[index] = section;
				section.addChangeSubscriber(subscriber);
			}
			finally
			{
				if (l != null) l.Dispose();
			}
		}

		public void add(TableSection section)
		{
			addSection(section);
		}
		
		/// <summary>
		/// An index outside 0..Length-1 is ignored. For example, with 3 sections and index 1,
		/// element 0 and element 2 are copied into a new 2-element array.
		/// </summary>
		public void remove(int index)
		{
			AcquiredLock l = base.Lock(LockType.WRITE);
			try
			{
				int n = tableSections.Length;
				if (index < 0 || index >= n)
				    return;
				flagModified();
				
				TableSection tableSection = tableSections[index];
				tableSection.removeChangeSubscriber(subscriber);
				tableSection.Owner = null;
				TableSection[] newSections = new TableSection[n - 1];
				Array.Copy(tableSections, 0, newSections, 0, index);
				Array.Copy(tableSections, index + 1, newSections, index, n - index - 1);
				tableSections = newSections;
			}
			finally
			{
				if (l != null) l.Dispose();
			}
		}

		public double getSectionStart(TableValue table, int index)
		{
			return tableSections[index].getStart();
		}
		
		/// <summary>
		/// The end is taken in this order: the section's own end, then the next section's start,
		/// then the last value of the table's "time" column. If that column is empty, the section's
		/// start is used. Returns 0.0 when there is no "time" column or reading it throws.
		/// </summary>
		public double getSectionEnd(TableValue table, int index)
		{
			if (tableSections[index].getHasEnd())
				return tableSections[index].getEnd();
			else if (index + 1 < tableSections.Length)
				return tableSections[index + 1].getStart();
			else
			{
				AcquiredLock l = table.lockNonRecursive(LockType.READ);
				try
				{
					if (table.hasColumn("time"))
					{
						IDoubleVector timeCol = table.getTimeColumn("time");
						if (timeCol.Count > 0)
							return timeCol[timeCol.Count - 1];
						else
							return tableSections[index].getStart();
					}
				}
				catch (DataSetException x)
				{
					Unexpected.exception(x);
				}
				finally
				{
					l.Unlock();
				}
			}
			return 0.0;
		}
		
		/// <summary>
		/// Takes the given array as is, with no ordering checks, and detaches the old sections
		/// before attaching the new ones.
		/// </summary>
		public void setTableSections(TableSection[] tableSections)
		{
			flagModified();
			
			Unsubscribe();
			this.tableSections = tableSections;
			Subscribe();
		}
		
		/// <summary>
		/// Appends a section only after the current tail. A tail that has an end needs
		/// section.Start to be at least that end; an open tail needs section.Start to be strictly
		/// after its own start. For example, a tail of [10, 20] rejects a start of 15 but accepts a
		/// start of 20.
		/// </summary>
		public bool addSection(TableSection section)
		{
			AcquiredLock l = base.Lock(LockType.WRITE);
			try
			{
				flagModified();
				
				int n = tableSections.Length;
				if (n > 0)
				{
					TableSection tailSection = tableSections[n - 1];
					if (tailSection.HasEnd && tailSection.End > section.Start)
						return false;
					else if (!tailSection.HasEnd && tailSection.Start >= section.Start)
						return false;
				}
				
				section.Owner = this;
				
				TableSection[] newSections = new TableSection[n + 1];
				Array.Copy(tableSections, 0, newSections, 0, tableSections.Length);
				newSections[tableSections.Length] = section;
				tableSections = newSections;
				section.addChangeSubscriber(subscriber);
				return true;
			}
			finally
			{
				if (l != null) l.Dispose();
			}
		}
		/// <summary>
		/// Returns false on an empty list, or when the section before the last one ends after
		/// startTime.
		/// </summary>
		public bool setLastSectionStart(double startTime)
		{
			AcquiredLock l = base.Lock(LockType.WRITE);
			try
			{
				int n = tableSections.Length;
				if (n == 0)
					return false;
				if (n >= 2)
				{
					TableSection nextToLastSection = tableSections[n - 2];
					if (nextToLastSection.getHasEnd() &&
						nextToLastSection.getEnd() > startTime)
						return false;
				}
				TableSection lastSection = tableSections[n - 1];
				// The section is edited in place, so it keeps its owner, subscriber and baseline
				// functions.
				lastSection.setStart(startTime);
				flagModified();
			}
			finally
			{
				if (l != null) l.Dispose();
			}
			return true;
		}
		
		public bool setLastSectionEnd(double endTime)
		{
			AcquiredLock l = base.Lock(LockType.WRITE);
			try
			{
				int n = tableSections.Length;
				if (n == 0)
					return false;
				TableSection lastSection = tableSections[n - 1];
				// The end must be strictly after the start, so an end equal to the start is
				// rejected.
				if (lastSection.getStart() >= endTime)
					return false;
				lastSection.setEnd(endTime);
				flagModified();
			}
			finally
			{
				if (l != null) l.Dispose();
			}
			return true;
		}
		
		/// <summary>
		/// A null endTime makes the last section open-ended instead of setting an end.
		/// </summary>
		public bool setLastSectionEnd(CDouble endTime)
		{
			AcquiredLock l = base.Lock(LockType.WRITE);
			try
			{
				int n = tableSections.Length;
				if (n == 0)
					return false;
				TableSection lastSection = tableSections[n - 1];
				if (endTime != null && lastSection.getStart() >= endTime.doubleValue())
					return false;
				if (endTime != null)
					lastSection.setEnd(endTime.doubleValue());
				else
					lastSection.setHasEnd(false);
				flagModified();
			}
			finally
			{
				if (l != null) l.Dispose();
			}
			return true;
		}
		
		/// <summary>
		/// Each section becomes a constant DataSet, and an open section stores a null "end".
		/// Baseline functions are not written.
		/// </summary>
		protected override Value getValue()
		{
			VectorValue res = new VectorValue();
			res.BeginBuild();
			for (int i = 0; i < tableSections.Length; ++i)
			{
				DataSet setData = new DataSet();
				setData.BeginBuild();
				DataSetUtil.SetTimeConstant(setData, "start", tableSections[i].getStart());
				DataSetUtil.SetTimeConstant(setData, "end", tableSections[i].getHasEnd() ? new CDouble(tableSections[i].getEnd()) : null);
				DataSetUtil.SetIntegerConstant(setData, "type", (int)tableSections[i].getType());
				DataSetUtil.SetStringConstant(setData, "name", tableSections[i].getName());
				setData.EndBuild();
				setData.IsConstant = true;
				res.Add(setData);
			}
			res.EndBuild();
			res.IsConstant = true;
			return res;
		}
		
		private void Unsubscribe()
		{
			if (tableSections == null)
				return;
			for (int i = 0; i < tableSections.Length; ++i)
			{
				TableSection section = tableSections[i];
				section.Owner = null;
				section.removeChangeSubscriber(subscriber);
			}
		}

		private void Subscribe()
		{
			for (int i = 0; i < tableSections.Length; ++i)
			{
				TableSection section = tableSections[i];
				section.Owner = this;
				section.addChangeSubscriber(subscriber);
			}
		}
		
		/// <summary>
		/// Rebuilds all sections from the stored form, detaching the old ones first. Any value that
		/// is not a VectorValue throws DataSetException.
		/// </summary>
		protected override void setValue(Value value)
		{
			if (value is VectorValue)
			{
				VectorValue vectorValue = (VectorValue)value;
				Unsubscribe();
				tableSections = new TableSection[vectorValue.Count];
				for (int i = 0; i < vectorValue.Count; ++i)
				{
					DataSet setData = (DataSet)vectorValue[i];
					TableSection section = new TableSection(
						setData.getInteger("type"), setData.getString("name"),
						setData.getFloat("start"), setData.getFloat("end"));
					tableSections[i] = section;
				}
				Subscribe();
			}
			else
				throw new DataSetException("Expected a VectorValue");
		}
		
		protected override Value createEmptyValue()
		{
			return new VectorValue();
		}
		
		protected override void beginWriteLock()
		{
			base.beginWriteLock();
			// Every write lock starts with the modified flag cleared.
			hasBeenModified = false;
		}
		
		protected override Value cloneMe()
		{
			return new TableSectionsValue(this);
		}

		public TableSectionsValue() : base(type)
		{
			subscriber = new Subscriber(this);
		}
		
		/// <summary>
		/// Copies the list's elements into a new array; the caller's list is not kept.
		/// </summary>
		public TableSectionsValue(ArrayList tableSections) : base(type)
		{
			subscriber = new Subscriber(this);
			this.tableSections = new TableSection[tableSections.Count];
			tableSections.CopyTo(this.tableSections);
			Subscribe();
		}

		/// <summary>
		/// Keeps the caller's array itself rather than a copy.
		/// </summary>
		public TableSectionsValue(TableSection[] tableSections) : base(type)
		{
			subscriber = new Subscriber(this);
			this.tableSections = tableSections;
			Subscribe();
		}
		
		/// <summary>
		/// Clones each section, so the copy owns and subscribes to its own sections rather than to
		/// the source's.
		/// </summary>
		private TableSectionsValue(TableSectionsValue src) : base(src)
		{
			subscriber = new Subscriber(this);
			tableSections = new TableSection[src.tableSections.Length];
			for (int i = 0; i < tableSections.Length; ++i)
			{
				tableSections[i] = (TableSection)src.tableSections[i].Clone();
			}
			Subscribe();
		}

		public static void registerType()
		{
			DataTypeManager.register(type);
		}
	}


	public sealed class TableSection : ICloneable
	{
		private SectionType type;
		private string name;
		private double start;
		private double end;
		private bool hasEnd;
		private TableSectionsValue owner;
		
		/// <summary>
		/// A section belongs to at most one list. Assigning a different non-null owner while one is
		/// set throws InvalidOperationException, and assigning null always detaches the section.
		/// </summary>
		internal TableSectionsValue Owner  { 
			get {
				return owner;
			}
			set {
				if (value != null)
				{
					if (owner != null && owner != value)
						throw new InvalidOperationException("TableSection already has an owner");
					owner = value;
				}
				else
					owner = value;
			}
		}
		
		public SectionType getType()
		{ lock(this) { return type; } }

		public string getName()
		{ lock(this) { return name; } }

		public double getStart()
		{ lock(this) { return start; } }
		
		public double Start
		{ 
			get {
				lock(this) { return start; }
			}
			// Unlike setStart, this setter notifies subscribers after the assignment.
			set  {
				lock(this) {
					start = value;
					notifyChange();
				}
			}
		}
		
		public double getEnd()
		{ lock(this) { return end; } }

		public bool getHasEnd()
		{ lock(this) { return hasEnd; } }
		
		public bool HasEnd
		{
			get {
				lock (this) {
					return hasEnd;
				}
			}
		}
		
		/// <summary>
		/// An open section finds its own index in its owner by reference and asks the owner for the
		/// derived end. It returns 0.0 when there is no owner or the section is not in the owner's
		/// list.
		/// </summary>
		public double GetEffectiveEnd(TableValue table)
		{
			lock (this) {
				if (HasEnd)
					return End;
			}
			
			// Section doesn't have an end, get the end from the owning TableSectionsValue or table 
			TableSectionsValue owner = this.owner;
			if (owner != null)
			{
				// Figure out index of this table section
				int index = -1;
				for (int i = 0; i < owner.getNumSections(); ++i)
				{
					if (owner.Get(i) == this)
					{
						index = i;
						break;
					}
				}
				if (index >= 0)
					return owner.getSectionEnd(table, index);
			}
			return 0.0;
		}
		
		/// <summary>
		/// Returns null when no functions have been set for that table.
		/// </summary>
		public BaselineFunction[] getBaselineFunctions(TableValue table)
		{
			lock(this)
			{ return (BaselineFunction[])baselineFunctions[table]; }
		}

		public BaselineFunction getBaselineFunction(TableValue table, string columnName)
		{
			lock(this)
			{
				BaselineFunction[] funcs = (BaselineFunction[])baselineFunctions[table];
				if (funcs != null)
				{
					for (int i = 0; i < funcs.Length; ++i)
					{
						if (funcs[i].getColumnName().Equals(columnName))
							return funcs[i];
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// notifyChange runs before the add, so existing subscribers hear of the change but the new
		/// one does not. Removal also notifies before removing, so the removed subscriber hears of
		/// it too.
		/// </summary>
		internal void addChangeSubscriber(ChangeSubscriber subscriber)
		{
			lock(this)
			{
				notifyChange();
				changeSubscribers.Add(subscriber);
			}
		}
		
		internal void removeChangeSubscriber(ChangeSubscriber subscriber)
		{
			lock(this)
			{
				notifyChange();
				changeSubscribers.Remove(subscriber);
			}
		}
		
		/// <summary>
		/// Callers hold the lock on this section, and subscribers are called on the current thread
		/// while that lock is held.
		/// </summary>
		private void notifyChange()
		{
			for (int i = 0; i < changeSubscribers.Count; ++i)
				((ChangeSubscriber)changeSubscribers[i]).sectionChanged(this);
		}
		
		/// <summary>
		/// Like the other set methods, this notifies before assigning, so a subscriber that reads
		/// the section inside its callback sees the old value.
		/// </summary>
		public void setType(SectionType type)
		{
			lock(this) { notifyChange(); this.type = type; }
		}
		
		public void setName(string name)
		{
			lock(this) { notifyChange(); this.name = name; }
		}
		
		public void setStart(double start)
		{
			lock(this) { notifyChange(); this.start = start; }
		}

		public void setEnd(double end)
		{
			lock(this) { notifyChange(); hasEnd = true; this.end = end; }
		}
		
		public double End
		{ 
			get {
				lock(this) { return end; }
			}
			set  {
				lock(this) {
					end = value;
					hasEnd = true;
					notifyChange();
				}
			}
		}

		public void setHasEnd(bool hasEnd)
		{
			lock(this) { notifyChange(); this.hasEnd = hasEnd; }
		}

		public void setBaselineFunctions(TableValue table, BaselineFunction[] baselineFunctions)
		{
			lock(this)
			{ 
				notifyChange();
				this.baselineFunctions[table] = baselineFunctions;
			}
		}
		
		/// <summary>
		/// If an entry has the same column name, it is replaced in the stored array. Otherwise
		/// MemUtilities.realloc is asked for one more slot and the new function goes last. If the
		/// table has no array yet, a one-element array is started.
		/// </summary>
		public void addBaselineFunction(TableValue table, BaselineFunction baselineFunction)
		{
			lock(this)
			{ 
				notifyChange();
				BaselineFunction[] baselineFunctions = (BaselineFunction[])this.baselineFunctions[table];
				if (baselineFunctions != null)
				{
					for (int i = 0; i < baselineFunctions.Length; ++i)
					{
						if (StringUtilities.Equals(baselineFunctions[i].getColumnName(),
							                      baselineFunction.getColumnName()))
						{
							baselineFunctions[i] = baselineFunction;
							return;
						}
					}
					baselineFunctions = MemUtilities.realloc(baselineFunctions, baselineFunctions.Length + 1);
					baselineFunctions[baselineFunctions.Length-1] = baselineFunction;
				}
				else
					baselineFunctions = new BaselineFunction[] { baselineFunction };
				this.baselineFunctions[table] = baselineFunctions;
			}
		}
		
		/// <summary>
		/// Used when rebuilding from the stored form: a null end gives an open section, while type
		/// and start must be non-null.
		/// </summary>
		internal TableSection(CInteger type, string name, CDouble start, CDouble end)
		{
			this.type = (SectionType)type.intValue();
			this.name = name;
			this.start = start.doubleValue();
			if (end != null)
			{
				this.end = end.doubleValue();
				this.hasEnd = true;
			}
			else
				this.hasEnd = false;
		}

		public TableSection(SectionType type, string name, double start, double end)
		{
			this.type = type;
			this.name = name;
			this.start = start;
			this.end = end;
			this.hasEnd = true;
		}
		
		/// <summary>
		/// Creates an open-ended section, whose end is derived later from its neighbours or the
		/// table.
		/// </summary>
		public TableSection(SectionType type, string name, double start)
		{
			this.type = type;
			this.name = name;
			this.start = start;
			this.hasEnd = false;
		}
		
		/// <summary>
		/// Copies only the five value fields; the owner, subscribers and baseline functions start
		/// empty.
		/// </summary>
		public TableSection(TableSection tableSection)
		{
			this.type = tableSection.type;
			this.name = tableSection.name;
			this.start = tableSection.start;
			this.end = tableSection.end;
			this.hasEnd = tableSection.hasEnd;
		}
		
		public object Clone()
		{
			return new TableSection(this);
		}
		
		internal interface ChangeSubscriber
		{
			void sectionChanged(TableSection tableSection);	
		}
		
		
		/// <summary>
		/// Keyed by TableValue; each entry is that table's BaselineFunction array.
		/// </summary>
		private HybridDictionary baselineFunctions = new HybridDictionary();
		private ArrayList changeSubscribers = new ArrayList(1);
	}
}
