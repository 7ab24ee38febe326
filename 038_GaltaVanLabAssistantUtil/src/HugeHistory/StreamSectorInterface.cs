using System ;
using System.IO ;

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	/// <summary>Standard implementation of sector based storage - in System.IO.Stream object</summary>
	public class StreamSectorInterface : MarshalByRefObject, ISectorInterface, IDisposable
	{
		private Stream stream;
	

		/// <summary>Constructs an SectorInterface from a stream</summary>
		/// <param name="stream">The external stream source that store the data</param>
		public StreamSectorInterface(Stream stream)
		{
			this.stream = stream;
		}

		/// <summary>Constructs an SectorInterface from a file</summary>
		/// <param name="filename">The name of the file that store the data</param>
		/// <param name="fileMode">The <see cref="System.IO.FileMode"/> that is used for opening the underlying stream to the file</param>
		/// <param name="fileAccess">The <see cref="System.IO.FileAccess"/> that is used for opening the underlying stream to the file</param>
		public StreamSectorInterface(string filename, FileMode fileMode, FileAccess fileAccess)
		{
			stream = new FileStream(filename, fileMode, fileAccess);
		}

		/// <summary>Reads a sector</summary>
		/// <param name="indexSector">The index of the sector</param>
		/// <param name="sectorSize">The size of the data</param>
		public byte[] ReadSector(Int32 indexSector, Int32 sectorSize)
		{
			lock(this)
			{
				byte[] retVal = new byte[sectorSize];
				
				// The offset is computed in long so that large sector indexes times sizes do not
				// overflow int.
				stream.Seek(indexSector * (long) sectorSize, SeekOrigin.Begin);
				// Read may return fewer bytes near the end of the stream; the remaining bytes stay
				// zero.
				stream.Read(retVal, 0, sectorSize);
				
				return retVal;
			}
		}

		/// <summary>Writes a sector</summary>
		/// <param name="indexSector">The index of the sector</param>
		/// <param name="data">The sector data, may be an entire sector or a partial sector</param>
		/// <param name="offset">The offset that the data is written at, where the offset is in the sector</param>
		/// <param name="sectorSize">The size of the sector</param>
		/// <remarks>
		/// <para>
		/// It's the user responible that no write operations go past the end - otherwise an external stream will
		/// expand, while a memory implementation won't expand
		/// </para>
		/// </remarks>
		public void WriteSector(Int32 indexSector, byte[] data, Int32 offset, Int32 sectorSize)
		{
			lock(this)
			{
				stream.Seek(indexSector * (long) sectorSize + offset, SeekOrigin.Begin);
				// All of data is written starting at offset within the sector.
				stream.Write(data, 0, data.Length);
			}
		}

		/// <summary>Gets a value indicating whether this instance allows for writing operations</summary>
		public bool EnableWrite
		{
			get
			{
				return true;
			}

			set
			{
				// Don't do anything
			}
		}

		/// <summary>Disposes this instance</summary>
		public void Dispose()
		{
			// Closing disposes the stream, including one passed in by the caller.
			stream.Close();
		}

		/// <summary>Gets the stream source that underlies this instance</summary>
		public System.IO.Stream Stream
		{
			get 
			{
				return stream;
			}
		}
	}


}
