using System;
using System.Collections.Generic;
using System.Linq;
using CalsaLin;
using CetoniSDK;
using GeneralServices;

namespace HardwareInterfaces.HAL.Pumps;

/// <summary>
/// Cetoni neMESYS syringe pump, reached by its name on the Cetoni SDK's device bus. As on every
/// pump, flows are in mL/s (positive dispenses) and volumes in mL; the SDK moves the piston, and
/// flow, fill level and dispensed volume are read back from it.
/// </summary>
public class neMESYS : PumpBase, IPump
{
    /// <summary>
    /// Names of the pumps that a neMESYS object holds, so that they are not offered again.
    /// </summary>
    private static readonly List<string> InstantiatedCetonis = new();

    private SyringePump drive;
    private bool disposed;

    public override string Type { get; protected set; } = "Cetoni";

    public override bool HasReferenceMove => true;

    /// <summary>
    /// The pump is only named here; ConnectPump opens it.
    /// </summary>
    public neMESYS(string name)
    {
        BrandName = CETONI_BRAND;
        Model = "neMESYS";
        Name = name;
        Nickname = name ?? Model;
    }

    /// <summary>
    /// The pumps on the bus that no neMESYS object holds yet.
    /// </summary>
    public static List<string> ConnectedCetonis
    {
        get
        {
            lock (InstantiatedCetonis)
            {
                return PumpBus.PumpNames.Where(n => !InstantiatedCetonis.Contains(n)).ToList();
            }
        }
    }

    /// <summary>
    /// Opens the named pump and enables its drive. True when it is connected, also when this
    /// object already holds it; false when the pump is gone, held by another object, or this
    /// object holds another pump. The syringe set before connecting is given to the drive; with
    /// none, the syringe the drive is set up with is taken.
    /// </summary>
    public bool ConnectPump(string name)
    {
        if (Connected)
        {
            return drive?.Name == name;
        }
        lock (InstantiatedCetonis)
        {
            if (name == null || InstantiatedCetonis.Contains(name) || !PumpBus.PumpNames.Contains(name))
            {
                return false;
            }
            try
            {
                drive = PumpBus.OpenPump(name);
                drive.Enable(true);
            }
            catch (IOException ex)
            {
                ErrorLogger.Warning($"Could not open Cetoni pump {name}", ex, "PUMP");
                drive?.Dispose();
                drive = null;
                return false;
            }
            InstantiatedCetonis.Add(name);
        }
        Name = name;
        Connected = true;
        AuditLogger.Info($"Connected Cetoni pump {name}", "PUMP");
        if (CurrentSyringe == null && drive.InnerDiameter > 0)
        {
            CurrentSyringe = new Syringe(Model, drive.InnerDiameter, drive.PistonStroke);
        }
        else
        {
            UpdateSyringe();
        }
        return true;
    }

    /// <summary>
    /// Gives the syringe's bore and stroke to the drive and takes the flow and force limits that
    /// follow from them.
    /// </summary>
    public override void UpdateSyringe()
    {
        if (!Connected || CurrentSyringe == null)
        {
            return;
        }
        drive.SetSyringeParameters(CurrentSyringe.InnerDiameter, CurrentSyringe.PistonStroke);
        PumpMaxFlow = drive.MaxFlow;
        PumpMaxDispenseFlow = drive.MaxFlow;
        PumpMaxAspirateFlow = drive.MaxFlow;
        PumpMaxForce = drive.MaxForce;
        ReadDrive();
    }

    public override bool GenerateFlow(double setflow)
    {
        if (!Connected)
        {
            return false;
        }
        try
        {
            if (setflow == 0)
                drive.StopPumping();
            else
                drive.GenerateFlow(setflow);
            ReadDrive();
            return true;
        }
        catch (IOException ex)
        {
            // The pump has left the bus: the pump loop ends on IsDisconnected.
            ErrorLogger.Error($"{Nickname} lost", ex, "PUMP");
            IsDisconnected = true;
            Status = PumpStatus.DeviceFailure;
            return false;
        }
        catch (InvalidOperationException ex)
        {
            // No syringe given to the drive yet.
            ErrorLogger.Error($"{Nickname} cannot pump", ex, "PUMP");
            return false;
        }
    }

    public override void Stop()
    {
        if (Connected)
        {
            try
            {
                drive.StopPumping();
            }
            catch (IOException ex)
            {
                ErrorLogger.Error($"{Nickname} lost", ex, "PUMP");
                IsDisconnected = true;
            }
        }
        base.Stop();
    }

    /// <summary>
    /// Starts the drive's reference move, which runs the piston to the empty end; the pump reads
    /// it back every loop wait, as the pump loop does while pumping, until the move is finished.
    /// </summary>
    public override bool ExecuteReferenceMove()
    {
        if (!Connected)
        {
            AuditLogger.Warning($"{Nickname} is not connected, no reference move", "PUMP");
            return false;
        }
        AuditLogger.Notice($"{Nickname} Reference Move!", "PUMP");
        var moving = drive;
        moving.CalibrationMove();
        ReadDrive();
        Task.Run(async () =>
        {
            while (!moving.IsCalibrationFinished && UpdateStats())
                await Task.Delay(PumpLoopWait);
            UpdateStats();
        });
        return true;
    }

    public override bool? IsPumping()
    {
        UpdateStats();
        return Pumping;
    }

    protected override bool UpdateStats()
    {
        if (!Connected)
        {
            return false;
        }
        try
        {
            ReadDrive();
        }
        catch (IOException ex)
        {
            ErrorLogger.Error($"{Nickname} lost", ex, "PUMP");
            IsDisconnected = true;
            return false;
        }
        return base.UpdateStats();
    }

    private void ReadDrive()
    {
        Flow = drive.ActualFlow;
        if (CurrentSyringe != null)
            CurrentSyringe.Volume = drive.FillLevel;
        VolumeDispensed = drive.DosedVolume;
        Pumping = drive.IsPumping;
    }

    /// <summary>
    /// Stops and closes the drive and gives the pump back to the bus list.
    /// </summary>
    public override bool Disconnect()
    {
        if (!Connected)
        {
            return true;
        }
        Connected = false;
        try
        {
            drive.StopPumping();
        }
        catch (IOException)
        {
            // Already gone from the bus.
        }
        drive.Dispose();
        lock (InstantiatedCetonis)
        {
            InstantiatedCetonis.Remove(drive.Name);
        }
        drive = null;
        Status = PumpStatus.NotConnected;
        NotifyStaticPropertyChanged(nameof(ConnectedCetonis));
        return true;
    }

    public override string GetLogTitle()
    {
        return $"neMESYS-{Name}-{Nickname}";
    }

    protected override void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                Disconnect();
                base.Dispose(true);
            }
            disposed = true;
        }
    }
}
