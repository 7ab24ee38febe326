using System;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Com;

namespace GaltaVan.DataSets
{
  /// <summary>Dataset-backed implementation of the idreference data type.
  /// </summary>
  internal class RefByIdValue : Value
  {
    // The standard tag for reference by id.
    private static String refDataHeader = "id";
    // The referenced value.
    private Value referencedValue;
    // A value client, only set if this dataset was read from file, and is continued to be associated with a value client.
    private ValueClient valueClient;
    // A value server, only set if this dataset was read from file, and is not associated with a value client.
    private ValueServer valueServer;
    // True / false to specify whether we should try to retrieve the value from the backend.
    private bool shouldRetrieveValue;
    // Valueid of the value to read.
    private ValueID readValueID;
    // The delayed value.
    private DelayedValue delayedValue;

    /// <summary>
    /// Create a RefByIdValue based on the value specified.
    /// </summary>
    /// <param name="referencedValue">The value to reference.</param>
    public RefByIdValue(Value referencedValue) : base(RefByIdType.refByIdType)
    {
      // Built from a live value; reading from a stream instead sets shouldRetrieveValue so the
      // target is resolved lazily.
      this.referencedValue = referencedValue;
      IsConstant = true;
    }
    
    /// <summary>
    /// Create a RefByIdValue based on a stream, context etc.
    /// </summary>
    /// <param name="input">The input stream to read from.</param>
    /// <param name="context">The creation context of the value.</param>
    private RefByIdValue(DatasetInputStream input, CreationContext context) : base(RefByIdType.refByIdType, input, context)
    {
      // The client is preferred over the server when resolving the id. Having neither makes
      // ReferencedValue fail on first access.
      this.valueClient = context.valueClient;
      this.valueServer = context.valueServer;

      if (valueClient == null && valueServer == null)
        System.Console.WriteLine ("valueClient == null && valueServer == null");

      IsConstant = true;
      read(input, context);
    }

    /// <summary>
    /// Retrieves the ReferencedValue.
    /// </summary>
    public Value ReferencedValue
    {
      get
      {
        // Resolved on first access only. A value server returns the value directly; a client goes
        // through getValue.
        if (shouldRetrieveValue)
        {
          if (valueClient != null)
            referencedValue = valueClient.getValue (readValueID);
          else
            referencedValue = valueServer.getValue (readValueID);
          this.shouldRetrieveValue = false;
    }
        if (referencedValue != null)
          return referencedValue;
        else 
          return(delayedValue.Value);
      }
    }

    /// <summary>
    /// Retrieves the ReferencedValue.
    /// </summary>
    public DelayedValue DelayedReferencedValue
    {
      get
      {
        // Consumes the same one-shot retrieval flag as ReferencedValue, so whichever accessor runs
        // first decides whether referencedValue or delayedValue gets filled.
        if (shouldRetrieveValue)
        {
          if (valueClient != null)
            delayedValue = valueClient.GetValueDelayed (readValueID);
          else
          {
            Value v = valueServer.getValue (readValueID);
            delayedValue = new DelayedValue (v);
          }
          this.shouldRetrieveValue = false;
          return delayedValue;
        }
        if (referencedValue != null)
          return new DelayedValue (referencedValue);
        else 
          return delayedValue;
      }
    }
  
    // Will only be called once, will register this type
      internal static void registerType()
      {
        RefByIdType.register();
      }
 
    /// <summary>
    /// Get the type of this RefByIdValue.
    /// </summary>     
      internal static DataType Type
      {
        get { return RefByIdType.refByIdType; }
    }

    /// <summary> Get the tag used when serializing dataset to file. </summary>
    internal static string DataHeaderToken
    {
      get { return(refDataHeader); }
    }

    /// <summary>
    /// Get the ValueId of the referenced value. The method will go through the currently
    /// associated output. The output will be examined for a value server and a value client.
    /// If a valueclient was found and it knows this value, the found value id is returned.
    /// If this is not the case, the method will continue looking for a client channel.
    /// If a channel is found, the method will return a value id generated using its id.
    /// </summary>
    /// <param name="output">The output to use.</param>
    /// <returns>The ValueId of the value.</returns>
    internal ValueID GetValueID(DatasetOutputStream output)
    {
      // An attached server gives the authoritative id. Otherwise a known upload id is tried, and
      // then an id built from the value's channel. If all fail, an exception is thrown.
      ValueServer server = output.getValueServer ();
      if (server != null)
      {
        return(server.getValueID (ReferencedValue));
      }
      else
      {
        ValueClient client = output.getValueClient ();
        if (client != null)
        {
          ValueID id = client.getUploadedValueID (ReferencedValue);
          if (id != null)
            return id;
        }
        ClientChannel channel = ReferencedValue.getClientChannel ();
        if (channel != null)
          return new ValueID(channel.Id);
      }
      throw new Exception ("Could not figure out id");
    }

    /// <summary>
    /// Write the value to the specified output, using the given WriteContext.
    /// </summary>
    /// <param name="output">The output to write to.</param>
    /// <param name="writeContext">The writeContext of the write operation, not used.</param>
    protected override void writeData(DatasetOutputStream output, WriteContext writeContext)
    {
      // Written as the token "id" followed by the integer id; readData expects the same layout.
      ValueID valueID = GetValueID (output);

      int id = valueID.Id;

      output.writeToken (refDataHeader);
      output.writeDecoration (" ");
      output.writeInt32 (id);
    }

    /// <summary>
    /// Read the value, using the given ReadContext.
    /// </summary>
    /// <param name="input">The input, which is streaming dataset data.</param>
    /// <param name="readContext">The given ReadContext.</param>
    protected override void readData(DatasetInputStream input, ReadContext readContext)
    {
		  input.expectToken(refDataHeader);
		  int refId = input.readInt();
			readValueID = new ValueID (refId);
		  // The id is kept and resolved later, because the referenced value may not have been read
		  // yet.
		  shouldRetrieveValue = true;
    }

    

    /// <summary>
    /// The type class... well, observe it singleton.
    /// </summary>
    public class RefByIdType : DataType
    {
      internal static RefByIdType refByIdType = new RefByIdType();
      /// <summary>
      /// 6 is the base type number passed to DataType.
      /// </summary>
      private RefByIdType()
        : base("idreference", 6)
      {
      }
     
      /// <summary>
      /// Read a value of this type using the given input and context.
      /// </summary>
      /// <param name="input">The input stream to read from.</param>
      /// <param name="context">The creation context of the input.</param>
      /// <returns>The value read.</returns>
      protected internal override Value readValue(DatasetInputStream input, CreationContext context)
      {
        return new RefByIdValue(input, context);
      }
     
      /// <summary>
      /// Register this type.
      /// </summary>
      internal static void register()
      {
        DataTypeManager.register(refByIdType);
      }
    }
  }
}
