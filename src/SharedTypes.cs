/*
 * Declares the contracts shared across the program: reading, writing and activating power-plan
 * settings keyed by plan and setting GUIDs, a battery-side read and write counterpart, a
 * disposable GPU profile driver with separate Write and Commit steps, and the card icon kinds.
 */
using System;
using Microsoft.Win32;
using System.Management;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorlaVo
{
    public interface IPower
    {
        System.Guid Active();
        uint Read(System.Guid plan, System.Guid setting);
        void Write(System.Guid plan, System.Guid setting, uint value);
        void Activate(System.Guid plan);
    }
    public interface IBatteryPower
    {
        uint ReadBattery(System.Guid plan, System.Guid setting);
        void WriteBattery(System.Guid plan, System.Guid setting, uint value);
    }
    public interface IGpuProfileDriver : IDisposable
    {
        GpuDriverReport Read();
        void Write(GpuSettingRow row, GpuSettingValue value);
        void Commit();
    }
    enum CardIconKind { System, Storage, Performance, Game, Shield, Memory, Cpu, History, Package, Settings, Cleanup }
}
