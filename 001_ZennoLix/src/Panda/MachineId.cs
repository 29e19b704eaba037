/*
 * Identifies the current machine with a single string. It tries, in order, the Windows MachineGuid
 * from the registry, the first nonblank motherboard serial number from WMI, and the first nonblank
 * processor id from WMI, stopping at the first that works. Each probe records its result in m_Id
 * and m_Type. A constructor throws when its probe, or every probe, fails, and the public
 * GetInstance factories turn that failure into null.
 */
using System;

namespace ZennoLix.Panda
{
    public class MachineId
    {
        MachineIdType m_Type = MachineIdType.Unknown;
        string m_Id;

        /// <summary>
        /// Returns null instead of throwing when none of the three sources gives an id.
        /// </summary>
        public static MachineId GetInstance()
        {
            try
            {
                return new MachineId();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries only the source named by type, so a machine that lacks that source gets null even
        /// when another source would work. Unknown and any other value always give null.
        /// </summary>
        public static MachineId GetInstance(MachineIdType type)
        {
            try
            {
                return new MachineId(type);
            }
            catch
            {
                return null;
            }
        }

        // CTOR
        private MachineId()
        {
            // The first probe that returns true leaves its id and type in the fields. A failed
            // probe resets m_Type to Unknown before the next one is tried.
            if (_get_windows_id())
                return;

            if (_get_motherboard_id())
                return;

            if (_get_cpu_id())
                return;

            throw new Exception();
        }

        private MachineId(MachineIdType type)
        {
            if (type == MachineIdType.Windows && _get_windows_id())
                return;

            if (type == MachineIdType.MotherBoard && _get_motherboard_id())
                return;

            if (type == MachineIdType.CPU && _get_cpu_id())
                return;

            throw new Exception();
        }

        public MachineIdType Type
        {
            get { return m_Type; }
        }

        public string Id
        {
            get { return m_Id; }
        }

        public override string ToString()
        {
            // For example, this gives "[Windows]: " followed by the guid. Once construction
            // succeeds, m_Id has been set by a probe, so it is not null here.
            return "[" + m_Type.ToString() + "]: " + (m_Id.Length > 0 ? m_Id : "N/A");
        }

        private bool _get_windows_id()
        {
            try
            {
                // Parsing through Guid normalizes the value to the lowercase dashed form. A
                // missing key or a value that will not parse throws, and the catch reports the
                // probe as failed.
                Guid guid = new System.Guid(Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography").GetValue("MachineGuid").ToString());
                m_Id = guid.ToString();
                m_Type = MachineIdType.Windows;
                return true;
            }
            catch
            {
                m_Type = MachineIdType.Unknown;
                return false;
            }
        }

        private bool _get_motherboard_id()
        {
            try
            {
                // Takes the first board whose trimmed SerialNumber is not empty.
                foreach (var i in new System.Management
                    .ManagementClass("Win32_BaseBoard").GetInstances())
                {
                    string serial = i["SerialNumber"].ToString().Trim();

                    if (serial.Length > 0)
                    {
                        m_Id = serial;
                        m_Type = MachineIdType.MotherBoard;
                        return true;
                    }
                }

                // Reached when no board gave a usable serial. The throw routes this case into the
                // catch, so it is reported the same way as a WMI error.
                throw new Exception();
            }
            catch
            {
                m_Type = MachineIdType.Unknown;
                return false;
            }
        }
        
        private bool _get_cpu_id()
        {
            try
            {
                // The same first-nonblank rule as the motherboard probe, applied to each
                // processor's ProcessorID.
                foreach (var i in new System.Management
                    .ManagementClass("Win32_Processor").GetInstances())
                {
                    string cpuId = i["ProcessorID"].ToString().Trim();

                    if (cpuId.Length > 0)
                    {
                        m_Id = cpuId;
                        m_Type = MachineIdType.CPU;
                        return true;
                    }
                }

                throw new Exception();
            }
            catch
            {
                m_Type = MachineIdType.Unknown;
                return false;
            }
        }
    }
}
