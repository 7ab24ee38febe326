/*
 * Stands in as a temporary unit on the receiver socket until the module's version is known. After
 * any integer or float reply, checkConnect decides what happens next, and it does so once. If RPC
 * is in use and the version is 0x200 or higher, it does nothing further. Otherwise it swaps in a
 * MassFlowUnit, closes itself and builds a MassFlowServerDevice for the new unit on a separate
 * thread.
 */
using System;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811 {
  internal class MassFlowUnitOpener : AccBoxUnit {
    public const bool UseRPC = true;

    private readonly ReceiverSocket receiver;
    private readonly AccBoxUnitInfo info;
    private bool useRPC;
    private bool isConnected;

    /// <summary>
    /// useRPC starts from the UseRPC constant and is turned off when the accessory box has its
    /// stream bus disabled.
    /// </summary>
    public MassFlowUnitOpener(ReceiverSocket receiver, AccBoxUnitInfo info) : base(receiver, info.Identifier) {
      this.receiver = receiver;
      this.info = info;
      this.useRPC = MassFlowUnitOpener.UseRPC;
      if (!info.AccBoxInfo.StreamBusEnabled) {
        useRPC = false;
      }
    }

    /// <summary>
    /// Unlike MassFlowUnit, only '&amp;' is sent at startup.
    /// </summary>
    public override void initialize() => sendPrimitiveCommand('&');

    private class Connector {
      private readonly MassFlowUnit massFlowUnit;

      internal Connector(MassFlowUnit massFlowUnit) {
        this.massFlowUnit = massFlowUnit;
      }

      internal void DoConnect() {
        new MassFlowServerDevice(massFlowUnit);
      }
    }

    /// <summary>
    /// isConnected is set before the version branch, so later replies never repeat the swap.
    /// Replies that arrive before a version is known leave the opener waiting.
    /// </summary>
    private void checkConnect() {
      if (!isConnected) {
        if (!HasVersion) {
          return;
        }
        isConnected = true;

        if (Version >= 0x200 && useRPC) {
          return;
        }

        if (isConnected) {
          MassFlowUnit newAccBoxUnit = new MassFlowUnit(receiver, Identifier, Version);
          Replace(newAccBoxUnit);

          close();

          Connector connector = new Connector(newAccBoxUnit);
          ThreadEx thread = new ThreadEx(connector.DoConnect);
          thread.Start();
        }
      }
    }

    protected override void processIntegerCommand(char ch, int value) {
      base.processIntegerCommand(ch, value);
      checkConnect();
    }

    protected override void processFloatCommand(char ch, float value) {
      base.processFloatCommand(ch, value);
      checkConnect();
    }
  }
}
