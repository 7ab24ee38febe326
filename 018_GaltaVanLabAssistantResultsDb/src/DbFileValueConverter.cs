using System;
using System.IO;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Converts DbFile references to and from data sets tagged with type "DbFile"; anything else
	/// gives null.
	/// </summary>
	public class DbFileConverter : IAbstractFileConverter
	{
		public GaltaVan.DataSets.Value CreateDataSet( AbstractFile file){
			GaltaVan.LabAssistant.ResultsDb.DbFile dbFile = file as DbFile;
			if(dbFile != null){
				DataSet ds = new DataSet();
				ds.setString("type", "DbFile");
				// Empty guids are left out; CreateFile reads a missing key back as Guid.Empty.
				if( dbFile.FileId != System.Guid.Empty){
					ds.setString("fileId", dbFile.FileId.ToString());
				}
				// The revision id is written only when the file id is set, so a revision without a
				// file id is lost on a round trip.
				if( dbFile.FileId != System.Guid.Empty){
					ds.setString("revisionId", dbFile.RevisionId.ToString());
				}
				ds.setString("name", dbFile.Name);
				ds.setString("project", dbFile.Project);
				return ds;
			} else {
				return null;
			}

		}


		public AbstractFile CreateFile( GaltaVan.DataSets.Value value){
			DataSet ds = value as DataSet;
			if( ds != null){
				GaltaVan.DataSets.StringValue typeValue = ds.getValueWeak( "type") as GaltaVan.DataSets.StringValue;
				if( (typeValue != null) && (typeValue.Get() == "DbFile")){
					string name = ds.getString( "name");
					string project = ds.getString( "project");
					System.Guid fileId = System.Guid.Empty;
					StringValue fileIdValue = ds.getValueWeak( "fileId") as StringValue;
					if(fileIdValue != null){
						// Throws if the stored string is not a valid guid.
						fileId = new System.Guid( fileIdValue.Get());
					}
					System.Guid revisionId = System.Guid.Empty;
					StringValue revisionIdValue = ds.getValueWeak( "revisionId") as StringValue;
					if(revisionIdValue != null){
						revisionId = new System.Guid( revisionIdValue.Get());
					}
					return new GaltaVan.LabAssistant.ResultsDb.DbFile( name, project, fileId, revisionId);
				} else {
					return null;
				}
			}	else {
				return null;
			}
		}
	}

	[Serializable()]
	public class TemporaryFileInputStream : StreamWrapper{
		/// <summary>
		/// Main constructor of the TemporaryFileInputStreamClass.
		/// </summary>
		/// <param name="tmpFilename">The temporary file name of a file that is already open with write permissions.</param>
		public TemporaryFileInputStream( GaltaVan.LabAssistant.Util.TemporaryFileName tmpFilename)
			: base( new FileStream( tmpFilename.Filename, FileMode.Open, FileAccess.Read))
		{
			this.tmpFilename = tmpFilename;
		}

		protected TemporaryFileInputStream( System.IO.Stream srcStream) : base( srcStream){}

		/// <summary>
		/// Set a new input source of this stream.
		/// </summary>
		/// <param name="tmpFileName">File name of the file where the new input begins.</param>
		protected void SetSource( GaltaVan.LabAssistant.Util.TemporaryFileName tmpFileName){
			// The old file stream is dropped first so the old temporary file is no longer open
			// when it is released.
			SetBaseStream( null);
			// release access to the old temp file.
			if( tmpFilename != null){
				tmpFilename.Dispose();
			}
			tmpFilename = tmpFileName;
			SetBaseStream( new FileStream( tmpFilename.Filename, FileMode.Open, FileAccess.Read));
		}

		#region ShareableAccessStream Members
		protected override void OnClosed() {
			base.OnClosed ();
			if( tmpFilename != null){
				tmpFilename.Dispose();
				tmpFilename = null;
			}
		}
		#endregion
	
		#region Fields
		/// <summary>
		/// The temporary file name object managing access to the filename. Dispose on this object
		/// when file access is finished.
		/// </summary>
		private GaltaVan.LabAssistant.Util.TemporaryFileName tmpFilename;

		#endregion

	}

	/// <summary>
	/// Stream class that transforms any stream into a seekable stream.
	/// </summary>
	public class SeekableInputStreamWrapper : TemporaryFileInputStream{

		/// <summary>
		/// Main constructor that transfers all data in the source stream to a temporary file.
		/// </summary>
		/// <param name="tmpFileNameManager"></param>
		/// <param name="srcStream"></param>
		public SeekableInputStreamWrapper( GaltaVan.LabAssistant.Util.TemporaryFileNameManager tmpFileNameManager, System.IO.Stream srcStream)
			: base( TransferToTmpFile( tmpFileNameManager, srcStream))
		{
			this.tmpFileNameManager = tmpFileNameManager;
			srcStream.Close();
			this.isSeekable = true;
		}

		/// <summary>
		/// Second constructor that will try not to transfer the whole stream to a file unless needed. Instead the data in
		/// the stream will be written to a temp file when the stream is made seekable. 
		/// </summary>
		/// <param name="tmpFileNameManager"></param>
		/// <param name="streamOpener"></param>
		public SeekableInputStreamWrapper( GaltaVan.LabAssistant.Util.TemporaryFileNameManager tmpFileNameManager, IStreamOpener streamOpener)
			: base( streamOpener.OpenStream())
		{
			this.streamOpener = streamOpener;
			this.tmpFileNameManager = tmpFileNameManager;
		}

		/// <summary>
		/// Helper function that transfers all data in a stream to a temp. file.
		/// </summary>
		/// <param name="tmpFileNameManager">The TemporaryFileNameManager to use when writing to the file.</param>
		/// <param name="srcStream">The stream to transfer to the file.</param>
		private static GaltaVan.LabAssistant.Util.TemporaryFileName TransferToTmpFile( GaltaVan.LabAssistant.Util.TemporaryFileNameManager tmpFileNameManager, System.IO.Stream srcStream){
			GaltaVan.LabAssistant.Util.TemporaryFileName retVal = tmpFileNameManager.AcquireTemporaryFileName();

			using( FileStream fos = new FileStream( retVal.Filename, FileMode.Create, FileAccess.ReadWrite)){
				// Needs a source that reports Length; exactly Length bytes are copied, and a
				// source that ends early throws.
				long size = srcStream.Length;
				long bytesLeft = size;
				// The buffer is at most MaxCopyBufferSize bytes; for example a 40000-byte source
				// is copied as 16384, 16384 and 7232.
				byte[] buf = new byte[size > MaxCopyBufferSize ? MaxCopyBufferSize : size];
				while( bytesLeft > 0){
					int bytesToRead = bytesLeft > buf.Length ? buf.Length : (int)bytesLeft;
					int bytesRead = srcStream.Read( buf, 0, bytesToRead);
					if(bytesRead == 0){
						throw new System.IO.IOException("Failed to read from Stream");
					}
					fos.Write( buf, 0, bytesRead);
					bytesLeft -= bytesRead;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Reopens the source from its start, copies it to a temporary file and restores the
		/// current position, so reading can continue where it was.
		/// </summary>
		private void GoSeekable(){
			if(!isSeekable){
				using( Stream src = streamOpener.OpenStream()){
					GaltaVan.LabAssistant.Util.TemporaryFileName tmpFile;
					tmpFile = TransferToTmpFile( tmpFileNameManager, src);
					SetSource( tmpFile);
					// caretPosition must still hold the read position here; isSeekable is set only
					// after this so a failed copy leaves the stream unchanged.
					base.Seek( caretPosition, SeekOrigin.Begin);
				}
				isSeekable = true;
			}
		}

		#region Seekable Members

		/// <summary>
		/// This function always returns true, since even if the underlying stream is not seekable
		/// the class still is seekable, but the time needed for seeking is not reliable.
		/// </summary>
		public override bool CanSeek {
			get { 	return true;}
		}

		/// <summary>
		/// Get or set the position of the current position in the stream.
		/// </summary>
		public override long Position {
			get { 
				if(isSeekable){
					return base.Position;
				} else {
					return caretPosition;
				}
			}
			set {
				if(!isSeekable){
					GoSeekable();
				} 
				base.Position = value;
			}
		}

		/// <summary>
		/// Seek to a specified position in the stream.
		/// </summary>
		/// <param name="offset">Number of bytes to move from "origin".</param>
		/// <param name="origin">The position to move from.</param>
		/// <returns></returns>
		public override long Seek(long offset, SeekOrigin origin) {
			if(!isSeekable){
				// SeekOrigin.End leaves -1, which matches neither test below and so forces a copy.
				const long invalidPosition = -1;
				long newPosition = invalidPosition;
				switch(origin){
					case SeekOrigin.Begin:
						newPosition = offset;
						break;
					case SeekOrigin.Current:
						newPosition = caretPosition + offset;
						break;
				}
				// A seek to the current position needs no work.
				if( newPosition == caretPosition){
					return caretPosition;
				}
				// Rewinding to 0 only reopens the source instead of copying it.
				if(newPosition == 0){
					Stream underlyingStream = streamOpener.OpenStream();
					SetBaseStream( underlyingStream);
					caretPosition = 0;
					return caretPosition;
				} else {
					GoSeekable();
				} 
			}
			return base.Seek (offset, origin);
		}

		#endregion
		#region Stream Members

		public override int Read([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] byte[] buffer, int offset, int count) {
			if(isSeekable) {
				return base.Read (buffer, offset, count);
			} else {
				// While not seekable the position is tracked here, since the source may not report
				// one.
				int bytesRead = base.Read (buffer, offset, count);
				this.caretPosition += bytesRead;
				return bytesRead;
			}
		}

		public override int ReadByte() {
			if(isSeekable) {
				return base.ReadByte();
			} else {
				int retVal = base.ReadByte();
				if(retVal != -1){
					caretPosition++;
				}
				return retVal;
				
			}
		}
		/// <summary>
		/// Asynchronous reads do not update caretPosition, so the stream is made seekable first.
		/// </summary>
		public override IAsyncResult BeginRead(byte[] buffer, int offset,int count, AsyncCallback callback, object state)	{
			if(!isSeekable){
				GoSeekable();
			}
			return base.BeginRead(buffer, offset, count, callback, state);
		}

		public override void Write(byte[] buffer, int offset,	int count){
			base.Write(buffer, offset, count);
			// Counted even when seekable, where caretPosition is not used.
			this.caretPosition += count;
		}

		public override void WriteByte(byte value) {
			base.WriteByte(value);
			this.caretPosition++;
			}
	
		public override IAsyncResult BeginWrite(byte[] buffer, int offset,int count, AsyncCallback callback, object state)	{
			if(!isSeekable){
				GoSeekable();
			}
			return base.BeginWrite(buffer, offset, count, callback, state);
		}



		#endregion

		#region Private fields
		/// <summary>
		/// Determine the number of bytes that should be copied at once when the whole source
		/// stream is being copied to a temporary file.
		/// </summary>
		private const int MaxCopyBufferSize = 16384;

		/// <summary>
		/// The temporary file name manager handling the allocation of the temporary file.
		/// </summary>
		private GaltaVan.LabAssistant.Util.TemporaryFileNameManager tmpFileNameManager;

		/// <summary>
		/// True if the stream is seekable.
		/// </summary>
		private bool isSeekable;

		/// <summary>
		/// The current position in the stream. Only needed when the stream is not seekable.
		/// </summary>
		private long caretPosition;

		/// <summary>
		/// The stream opener used to reopen the stream with data from the beginning of the stream.
		/// </summary>
		private IStreamOpener streamOpener;

		#endregion
	}
}
