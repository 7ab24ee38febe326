/*
 * Holds the schedule for database backups, reads it from and writes it to a registry key, and
 * decides whether a backup is due. The registry stores the times as whole minutes and the weekly
 * days as a comma-separated list of DayOfWeek names. Missing registry values fall back to no
 * schedule, 23:00 for both times, an empty location and one day of keeping. NeedBackup compares
 * the local current time with the last backup time. Clone goes through the copy constructor, and
 * Equals compares every setting, including each of the seven day flags.
 */
using System;
using System.Text;

using Microsoft.Win32;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Represents the settings used by the backup manager to make scheduled backups.
	/// </summary>
	public sealed class ResultsDbBackupSettings : System.ICloneable
	{
		#region Fields
		ResultsDbBackupSchedule m_schedule;
		TimeSpan m_weeklyBackupTime;
		TimeSpan m_dailyBackupTime = TimeSpan.Zero;
		string m_backupLocation = "";
		int m_keepBackupDays = 1;
		/// <summary>
		/// Indexed by the integer value of DayOfWeek, from Sunday at 0 to Saturday at 6, so there
		/// is one flag per weekday.
		/// </summary>
		bool[] weeklyBackupDays = new bool[7];
		#endregion

		#region Methods
		public ResultsDbBackupSettings()
		{
		}

		public ResultsDbBackupSettings( ResultsDbBackupSettings other){
			m_schedule = other.m_schedule;
			m_weeklyBackupTime = other.m_weeklyBackupTime;
			m_dailyBackupTime = other.m_dailyBackupTime;
			m_backupLocation = other.m_backupLocation;
			// The array is cloned so that a copy and its source do not share day flags, and
			// changing one does not change the other.
			weeklyBackupDays = (bool[])other.weeklyBackupDays.Clone();
			m_keepBackupDays = other.m_keepBackupDays;
		}

		public ResultsDbBackupSettings( RegistryKey regKey){
			if(regKey != null){
				m_schedule = (ResultsDbBackupSchedule)(int)regKey.GetValue("Schedule", (int)ResultsDbBackupSchedule.None);
				// The default is 23 hours expressed in minutes, which is 1380, the same unit that
				// ToRegistry writes.
				m_weeklyBackupTime = TimeSpan.FromMinutes( (int)regKey.GetValue("WeeklyBackupTime", (int)TimeSpan.FromHours( 23).TotalMinutes));
				m_dailyBackupTime = TimeSpan.FromMinutes( (int)regKey.GetValue("DailyBackupTime", (int)TimeSpan.FromHours( 23).TotalMinutes));
				m_backupLocation = (string)regKey.GetValue("BackupLocation", "");
				m_keepBackupDays = (int)regKey.GetValue("KeepBackupDays", 1);
				string s = (string)regKey.GetValue("WeeklyBackupDays", "");
				// Empty entries are dropped, and names are parsed without regard to case. Names
				// that are not weekdays are skipped by the catch. For example "Monday,friday,,Foo"
				// sets Monday and Friday only.
				foreach(string day in s.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries)){
					try {
						DayOfWeek d = (DayOfWeek)Enum.Parse( typeof( DayOfWeek), day, true);
						SetWeeklyBackupDay( d, true);
					} catch( System.ArgumentException){}
				}
			}
		}

		public void ToRegistry( RegistryKey regKey){
			regKey.SetValue("Schedule", (int)m_schedule);
			// TotalMinutes is truncated to an int, so seconds are lost; 23:30:45 is stored as
			// 1410.
			regKey.SetValue("WeeklyBackupTime", (int)m_weeklyBackupTime.TotalMinutes);
			regKey.SetValue("DailyBackupTime", (int)m_dailyBackupTime.TotalMinutes);
			regKey.SetValue("BackupLocation", m_backupLocation);
			regKey.SetValue("KeepBackupDays", m_keepBackupDays);

			StringBuilder sb = new StringBuilder();
			// Days are written from Sunday to Saturday with no trailing comma, so Monday and
			// Friday give "Monday,Friday", which the registry constructor can read back.
			for(int day = 0; day < 7; day++){
				if( IsWeeklyBackupDay( (DayOfWeek)day)){
					if( sb.Length > 0){
						sb.Append(",");
					}
					sb.Append( ((DayOfWeek)day).ToString());
				}
			}
			regKey.SetValue("WeeklyBackupDays", sb.ToString());
		}
		#endregion
		#region Properties
		/// <summary>
		/// The type of schedule to use for the results database backup.
		/// </summary>
		public ResultsDbBackupSchedule Schedule{ 
			get{ return m_schedule;}
			set{ m_schedule = value;}
		}

		/// <summary>
		/// The time when a weekly backup should be made.
		/// </summary>
		public TimeSpan WeeklyBackupTime{ 
			get{ return m_weeklyBackupTime;}
			set{ m_weeklyBackupTime = value;}
		}

		/// <summary>
		/// The time when a dayly backup should be made.
		/// </summary>
		public TimeSpan DailyBackupTime{
			get{ return m_dailyBackupTime;}
			set{ m_dailyBackupTime = value;}
		}

		/// <summary>
		/// The location where the database dump file should be placed.
		/// </summary>
		public string BackupLocation{
			get{ return m_backupLocation;}
			set{ m_backupLocation = value;}
		}

		/// <summary>
		/// The time in days how long the number of backup files can be kept in the databases default storage area.
		/// </summary>
		public int KeepBackupDays{ 
			get{ return m_keepBackupDays;}
			set{ 
				// Only values of 1 or more are accepted.
				if(value < 1){
					throw new System.ArgumentException("Value must be greater than one.");
				}
				m_keepBackupDays = value;
			}
		}


		#endregion

		public bool IsWeeklyBackupDay(System.DayOfWeek day){
			return weeklyBackupDays[ (int)day];
		}

		public void SetWeeklyBackupDay( System.DayOfWeek day, bool value){
			weeklyBackupDays[ (int)day] = value;
		}

		public bool NeedBackup( System.DateTime lastBackup){
			DateTime now = System.DateTime.Now;
			// A last backup time that lies in the future counts as due, so a backup is made rather
			// than skipped.
			if(lastBackup > now){
				return true; // lets not get into time zone problems.
			}
			switch(m_schedule){
				case ResultsDbBackupSchedule.Daily:
					// A backup is due when more than 12 hours have passed and the time of day has
					// reached the daily time. With the time at 23:00 and the last backup at 23:00
					// yesterday, 22:00 today gives false and 23:05 gives true.
					return ( (now - lastBackup) > TimeSpan.FromHours(12)) && (now.TimeOfDay >= m_dailyBackupTime);
				case ResultsDbBackupSchedule.Weekly:
					DayOfWeek lastBackupDay = lastBackup.DayOfWeek;
					DayOfWeek nowDay = now.DayOfWeek;
					if( IsWeeklyBackupDay( nowDay)){
						TimeSpan timeSinceLast = (now - lastBackup);
						// On a selected day a backup is due once the weekly time has passed, if
						// the last backup fell on another weekday or is more than 6 days old. The
						// age check catches the same weekday one week later.
						return (lastBackupDay != nowDay || timeSinceLast.TotalDays > 6) && (now.TimeOfDay >= m_weeklyBackupTime);
					} else {
						return false;
					}
				// Both None and any other schedule value report that no backup is due.
				default:
					return false;
			}
		}

		public string ScheduleDescription{
			get{
				switch(m_schedule){
					case ResultsDbBackupSchedule.None:
						return "None";
					case ResultsDbBackupSchedule.Daily:
						return "Daily";
					case ResultsDbBackupSchedule.Weekly:
						// The result reads, for example, "Weekly; on Monday, Friday", listing days
						// from Sunday onward.
						StringBuilder sb = new StringBuilder();	
						sb.Append( "Weekly; on ");
						bool first = true;
						for(int day = 0; day < 7; day++){
							if( IsWeeklyBackupDay( (DayOfWeek)day)){
								if(! first){
									sb.Append(", ");
								}
								sb.Append( ((DayOfWeek)day).ToString());
								first = false;
							}
						}
						return sb.ToString();
					default:
						// Only None, Daily and Weekly have a description; any other value throws.
						throw new System.InvalidOperationException();
				}
			}
		}

		public ResultsDbBackupSettings Clone(){
			return new ResultsDbBackupSettings( this);
		}
		System.Object ICloneable.Clone(){
			return this.Clone();
		}

		public override bool Equals( object obj){
			ResultsDbBackupSettings other = obj as ResultsDbBackupSettings;
			if( other != null){
				if( (other.BackupLocation == this.BackupLocation) 
					&& (other.WeeklyBackupTime == this.WeeklyBackupTime)
					&& (other.DailyBackupTime == this.DailyBackupTime)
					&& (other.Schedule == this.Schedule)
					&& (other.KeepBackupDays == this.KeepBackupDays)){
					bool equal = true;
					for( int i = 0; i < weeklyBackupDays.Length; i++){
						equal = equal &&( weeklyBackupDays[i] == other.weeklyBackupDays[i]);
					}
					return equal;
				}
			}
			return false;
		}

		public override int GetHashCode(){
			// Equals is overridden, but these settings are mutable, so hashing is refused outright
			// instead of producing a hash code.
			throw new System.InvalidOperationException("Don't use ResultsDbBackupSettings as a hash key.");
		}
	}
}
