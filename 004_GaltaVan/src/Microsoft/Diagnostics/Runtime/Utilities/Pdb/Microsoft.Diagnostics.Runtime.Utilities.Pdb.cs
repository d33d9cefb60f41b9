/*
 * Declares plain data structs for PDB records, each holding one record's numeric ids, offsets,
 * segment numbers and names as separate fields with no behaviour of their own.
 */
namespace Microsoft.Diagnostics.Runtime.Utilities.Pdb {
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Addresses are split into a 32-bit offset and a 16-bit segment, the same pairing VpathSym32
    /// and WithSym32 use.
    /// </summary>
    internal struct ThreadSym32 {
        
        internal uint typind;
        
        internal uint off;
        
        internal ushort seg;
        
        internal string name;
    }

    internal struct TrampolineSym {
        
        internal ushort trampType;

        internal ushort cbThunk;

        internal uint offThunk;

        internal uint offTarget;

        internal ushort sectThunk;

        internal ushort sectTarget;
    }

    /// <summary>
    /// Holds only the length and leaf kind; nothing after those two ushorts is kept here.
    /// </summary>
    internal struct TYPTYPE {

        internal ushort len;

        internal ushort leaf;
    }

    internal struct UdtSym {

        internal uint typind;

        internal string name;
    }
    
    internal struct UnamespaceSym {

        internal string name;
    }
    
    internal struct VpathSym32 {

        internal uint root;

        internal uint path;

        internal uint off;
        
        internal ushort seg;
    }
    
    internal struct WithSym32 {

        internal uint parent;
        
        internal uint end;
        
        internal uint len;
        
        internal uint off;
        
        internal ushort seg;
        
        internal string expr;
    }
    
    /// <summary>
    /// Both addresses are 32-bit relative values, while wType and wExtra are 16-bit.
    /// </summary>
    internal struct XFixupData {

        internal ushort wType;
        
        internal ushort wExtra;
        
        internal uint rva;
        
        internal uint rvaTarget;
    }

    internal struct mlMethod {

        internal ushort attr;

        internal ushort pad0;

        internal uint index;

        /// <summary>
        /// vbaseoff is an array reference, so copying an mlMethod value shares one array instead of
        /// duplicating its elements.
        /// </summary>
        internal uint[] vbaseoff;
    }
}
