using System.Collections.Generic;
using System.Linq;
using Caching;
using ExtentManagement;

namespace DeviceRegisters
{
    /// <summary>
    /// The memory of an ECU as the checklist offers it: blocks hold registers (the rows), and a
    /// register holds fixed ranges (slices) with an address, a size and an offset in the data
    /// file. A register is shown and checked by two flags; a slice takes part or not.
    /// </summary>
    internal class RegisterMap
    {
        private class Slice
        {
            public string Name;
            public uint Address;
            public uint Size;
            public uint FileOffset;
            public bool TakesPart = true;
        }

        private class Register
        {
            public string Name;
            public string Title;
            public string Description;
            public bool Shown;
            public bool Checked;
            public List<Slice> Slices = new List<Slice>();
        }

        private readonly Dictionary<string, List<Register>> blocks = new Dictionary<string, List<Register>>();

        private IEnumerable<Register> Registers => blocks.Values.SelectMany(registers => registers);

        private Register FindRegister(string register)
        {
            return Registers.First(r => r.Name == register);
        }

        private Slice FindSlice(string register, string slice)
        {
            return FindRegister(register).Slices.First(s => s.Name == slice);
        }

        public void AddBlock(string block)
        {
            blocks.Add(block, new List<Register>());
        }

        public bool HasBlock(string block)
        {
            return blocks.ContainsKey(block);
        }

        public void AddRegister(string block, string register, string title, bool shown, bool isChecked, string description)
        {
            blocks[block].Add(new Register { Name = register, Title = title, Shown = shown, Checked = isChecked, Description = description });
        }

        public void DefineFixedRange(string block, string register, string slice, uint address, uint size, uint fileOffset)
        {
            blocks[block].First(r => r.Name == register).Slices.Add(new Slice { Name = slice, Address = address, Size = size, FileOffset = fileOffset });
        }

        /// <summary>Sets both flags of every register.</summary>
        public void ApplyBlockFlags(bool shown, bool isChecked)
        {
            foreach (Register register in Registers)
            {
                register.Shown = shown;
                register.Checked = isChecked;
            }
        }

        public void SetEntryFlags(string register, bool shown, bool isChecked)
        {
            Register entry = FindRegister(register);
            entry.Shown = shown;
            entry.Checked = isChecked;
        }

        /// <summary>The slice's offset in the data file.</summary>
        public void SetSliceValue(string register, string slice, uint fileOffset)
        {
            FindSlice(register, slice).FileOffset = fileOffset;
        }

        /// <summary>Whether the slice takes part in reads and writes.</summary>
        public void SetSliceFlag(string register, string slice, bool takesPart)
        {
            FindSlice(register, slice).TakesPart = takesPart;
        }

        /// <summary>The bytes the register's taking-part slices cover.</summary>
        public uint GetFreeRangeLength(string register)
        {
            return (uint)FindRegister(register).Slices.Where(s => s.TakesPart).Sum(s => (long)s.Size);
        }

        /// <summary>
        /// The shown registers, with their checked states (1 or 0). A second column is asked for
        /// when a shown register carries a description.
        /// </summary>
        public string[] CollectRegisterNames(ref bool twoColumns, ref uint[] states)
        {
            Register[] shown = Registers.Where(r => r.Shown).ToArray();
            twoColumns = shown.Any(r => !string.IsNullOrEmpty(r.Description));
            states = shown.Select(r => r.Checked ? 1u : 0u).ToArray();
            return shown.Select(r => r.Name).ToArray();
        }

        /// <summary>Only the registers named stay checked.</summary>
        public void FilterRegisters(string[] names)
        {
            foreach (Register register in Registers)
                register.Checked = names.Contains(register.Name);
        }

        /// <summary>
        /// The taking-part slices of the block's shown and checked registers: as extents of the
        /// table (labelled with their file offsets), and as one section per register that lays
        /// them out in the data file.
        /// </summary>
        public void GetRegisterInfo(string block, string dataFile, out ExtentTable extents, out List<ConfigRepository.Section> sections)
        {
            extents = new ExtentTable();
            sections = new List<ConfigRepository.Section>();
            List<Register> registers;
            if (!blocks.TryGetValue(block, out registers))
                return;
            foreach (Register register in registers.Where(r => r.Shown && r.Checked))
            {
                ConfigRepository.Section section = new ConfigRepository.Section { OutputPath = dataFile, SourcePath = dataFile };
                foreach (Slice slice in register.Slices.Where(s => s.TakesPart))
                {
                    extents.InsertExtent(slice.Address, slice.Size, slice.FileOffset, false);
                    section.Options[slice.Name] = new ConfigRepository.LayoutOption { Left = slice.FileOffset, Top = slice.Address, Width = slice.Size };
                }
                if (section.Options.Count > 0)
                    sections.Add(section);
            }
        }
    }
}
