/*
 * Describes an RPC peer (product, version, protocol version, location, slot, start time, server id
 * and an optional function id database) and writes it to or reads it from a buffer. streamTo and
 * readFrom must keep the same field order. Which trailing fields are present depends on
 * rpcProtocolVersion, so the version read early decides how the rest is read.
 */
namespace GaltaVan.LabAssistant.Devices.Com.Rpc {
    using GaltaVan.Com;
    using GaltaVan.Util;

    public class ExtensiveRPCInfo {
        public const int LOCATION_NONE = 0;
        public const int LOCATION_485SLOT = 1;
        public const int LOCATION_ROUTER = 2;
		public const int CURRENT_RPC_PROTOCOL_VERSION = 65537; // high word: 0=base product version, 1=extended product version, low word: current version 
        public int idProduct;
        public int version;
        public int rpcProtocolVersion;
		public int idRPCServer;
        public int location;
        public int slot;
        public AbsTime timeStart;
	    public FunctionIdDatabase functionIdDatabase;

        public ExtensiveRPCInfo() {
            this.timeStart = new AbsTime();
        }

        /// <summary>
        /// timeStart is rebuilt as a new AbsTime from the source value instead of sharing the
        /// source's reference.
        /// </summary>
        public ExtensiveRPCInfo(ExtensiveRPCInfo src) {
            idProduct = src.idProduct;
            version = src.version;
            rpcProtocolVersion = src.rpcProtocolVersion;
            idRPCServer = src.idRPCServer;
            location = src.location;
            slot = src.slot;
            // The function id database is shared with the source, not cloned.
            functionIdDatabase = src.functionIdDatabase;
            timeStart = new AbsTime(src.timeStart);
        }

        /// <summary>
        /// Chains to the default constructor first; readFrom then overwrites every field it reads,
        /// including timeStart.
        /// </summary>
        public ExtensiveRPCInfo(ExtractBuffer src)
            : this() {
            readFrom(src);
        }

	    public void setFunctionIdDatabase(FunctionIdDatabase database) {
			this.functionIdDatabase = database;
		    // Raises the version to at least 65538 so that streamTo writes the database section.
		    // For example, 65537 becomes 65538, while 65539 stays unchanged; the version is never
		    // lowered.
		    if (this.rpcProtocolVersion < 65538) // first version with function id database
			    this.rpcProtocolVersion = 65538;
	    }
	
        /// <summary>
        /// Layout: Int32 idProduct, version and rpcProtocolVersion; Int16 location and slot; Long64
        /// start time. From version 65537 an Int32 idRPCServer follows, and from 65538 a Boolean
        /// flag follows, then the database when the flag is true.
        /// </summary>
        public void streamTo(BuildBuffer buildBuffer) {
            buildBuffer.appendInt32(this.idProduct);
            buildBuffer.appendInt32(this.version);
            buildBuffer.appendInt32(this.rpcProtocolVersion);
            buildBuffer.appendInt16(this.location);
            buildBuffer.appendInt16(this.slot);
            buildBuffer.appendLong64(this.timeStart.ToLong());
            if (rpcProtocolVersion >= ExtensiveRPCInfo.CURRENT_RPC_PROTOCOL_VERSION) {
                buildBuffer.appendInt32(this.idRPCServer);
            }
	        if (rpcProtocolVersion >= 65538) { // first version with function id database
				if (this.functionIdDatabase != null) {
					buildBuffer.appendBoolean(true);
					this.functionIdDatabase.streamTo(buildBuffer);
				} else {
					buildBuffer.appendBoolean(false);
		        }
	        }
        }

        public void readFrom(ExtractBuffer extractBuffer) {
            this.idProduct = extractBuffer.readInt32();
            this.version = extractBuffer.readInt32();
            this.rpcProtocolVersion = extractBuffer.readInt32();
            this.location = extractBuffer.readInt16();
            this.slot = extractBuffer.readInt16();
            this.timeStart = AbsTime.FromLong(extractBuffer.readLong64());
            // Reset so that data from a sender below version 65537 does not keep an id left over
            // from an earlier read.
            this.idRPCServer = 0;
            if (rpcProtocolVersion >= ExtensiveRPCInfo.CURRENT_RPC_PROTOCOL_VERSION) {
                idRPCServer = extractBuffer.readInt32();
            }
			if (this.rpcProtocolVersion >= 65538) { // first version with function id database
				// When this flag is false, or the version is below 65538, functionIdDatabase keeps
				// whatever value it had before this call.
				bool hasFunctionIdDatabase = extractBuffer.readBoolean();
				if (hasFunctionIdDatabase) {
					this.functionIdDatabase = new FunctionIdDatabase();
					this.functionIdDatabase.readFrom(extractBuffer);
				}
			}
        }
    }
}
