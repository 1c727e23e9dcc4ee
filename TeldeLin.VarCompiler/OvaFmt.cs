/*
 * Serializes a VarFile into the save format's byte layout, and checks whether two such images
 * differ only in dead name padding. Write emits, in order: a length-prefixed block of variable
 * entries, a length-prefixed name pool, the info rows with their string pool, the initialiser
 * image, the init-function words and an optional instance-function block. InitImage builds the
 * image by placing each variable's InitBytes at its offset. InitBytes encodes each element through
 * ScalarBytes, choosing the encoding from the type name resolved from the type id. Every word goes
 * out little-endian through Prim's range-checked packers, so an unmasked field out of range throws
 * OverflowException instead of wrapping.
 */
using System;
using System.Collections.Generic;
using TeldeLin.Core;

namespace TeldeLin.VarCompiler;

public static class OvaFmt {
    /// <summary>
    /// Upper bound on elements encoded per variable: a larger Count is clamped to it, and a
    /// negative Count becomes zero.
    /// </summary>
    public const int MAX_ELEMENTS = 65536;
    /// <summary>
    /// Upper bound, in bytes, on the initialiser image: it caps the preallocated size, and any
    /// variable whose offset or end lies beyond it is left out.
    /// </summary>
    public const int MAX_INIT = 1048576;

    static byte[] EncodeText(string s) => Cp1252.GetBytesLatin1Fallback(s);

    /// <summary>
    /// A byte array is copied and then cut or zero-padded to width, whatever the type. Vectors
    /// always take 12 bytes, text values 8, and floats and bools 4, regardless of width. Any other
    /// type writes the low 32 bits of its integer value, zero-padded up to width or cut when width
    /// is under 4. For example, 0x1_0000_0005 with width 8 gives 05 00 00 00 00 00 00 00.
    /// </summary>
    static void ScalarBytes(List<byte> dst, object? value, long typeId, int width) {
        if (value is byte[] raw) {
            int n = Math.Min(raw.Length, width);
            for (int i = 0; i < n; i++)
                dst.Add(raw[i]);
            for (int i = n; i < width; i++)
                dst.Add(0);
            return;
        }
        // An unknown id maps to an empty name and so falls through to the integer encoding at the
        // end.
        string name = TypeNameOf(typeId);
        if (name == "TYPE_VECTOR") {
            double x, y, z;
            if (value is VecValue v) {
                x = v.X;
                y = v.Y;
                z = v.Z;
            } else if (value is List<object?> l) {
                x = l.Count > 0 ? Prim.ToDouble(l[0]!) : 0;
                y = l.Count > 1 ? Prim.ToDouble(l[1]!) : 0;
                z = l.Count > 2 ? Prim.ToDouble(l[2]!) : 0;
            } else {
                x = y = z = 0;
            }
            Prim.PackF32(dst, x);
            Prim.PackF32(dst, y);
            Prim.PackF32(dst, z);
            return;
        }
        if (name == "TYPE_TEXT") {
            if (value is TextValue t) {
                // The key is masked so it always fits, but the index is range-checked and throws
                // outside the signed 32-bit range.
                Prim.PackU32(dst, t.Key & 0xFFFF_FFFFL);
                Prim.PackI32(dst, t.Index);
            } else {
                Prim.PackU32(dst, 0L);
                Prim.PackI32(dst, 0L);
            }
            return;
        }
        if (name == "TYPE_FLOAT") {
            // Only a double is written as a float; any other value, a long included, is written as
            // a signed 32-bit integer, with null becoming 0.
            if (value is double d)
                Prim.PackF32(dst, d);
            else
                Prim.PackI32(dst, Prim.ToLong(Prim.Or0(value)));
            return;
        }
        if (name == "TYPE_BOOL") {
            Prim.PackI32(dst, Prim.Truth(value) ? 1 : 0);
            return;
        }
        // Or0 turns null, false, zero and empty values into 0, so an absent initialiser encodes as
        // zero instead of making ToLong throw.
        long u = Prim.ToLong(Prim.Or0(value));
        var enc = new List<byte>(width > 4 ? width : 4);
        Prim.PackU32(enc, u & 0xFFFF_FFFFL);
        if (width > 4)
            for (int i = 4; i < width; i++)
                enc.Add(0);
        int nn = Math.Min(enc.Count, width);
        for (int i = 0; i < nn; i++)
            dst.Add(enc[i]);
    }

    /// <summary>
    /// Anything but a plain scalar gets one signed 32-bit size per dimension, followed by Count
    /// elements. Elements beyond the supplied values receive null and encode as zeros. Example:
    /// Count 3, Dims 1, no DimSizes, Init 7 and a 4-byte integer type gives the words 3, 7, 0, 0.
    /// </summary>
    static List<byte> InitBytes(GlobalVar v) {
        var data = new List<byte>();
        if (v.Count != 1 || v.Dims != 0) {
            /* An empty dimsize vector falls back to the declared counts. */
            var dimsize = v.DimSizes.Count > 0 ? new List<long>(v.DimSizes) : new List<long>(v.Sizes);
            // A dimension without a size gets 0; a size outside the signed 32-bit range throws.
            for (int d = 0; d < v.Dims; d++)
                Prim.PackI32(data, d < dimsize.Count ? dimsize[d] : 0);
        }
        int width = VarFileFormat.ElemWidth(v.TypeId);

        /* A single blob seeds element 0 whole. */
        if (v.Count == 1 && v.Dims == 0 && v.Init is byte[] blob && blob.Length > 0)
            return new List<byte>(blob);

        // A non-list initialiser, null included, becomes the sole first value.
        var values = v.Init as List<object?> ?? new List<object?> { v.Init };
        long n = Math.Min(Math.Max(v.Count, 0), MAX_ELEMENTS);
        for (long k = 0; k < n; k++)
            ScalarBytes(data, k < values.Count ? values[(int)k] : null, v.TypeId, width);
        return data;
    }

    /// <summary>
    /// Later variables overwrite earlier ones where they overlap. With size 0 or more, the image is
    /// that many zero bytes (capped at MAX_INIT) and never grows. With a negative size, it grows to
    /// cover the furthest placement. Example: size 8 and a 4-byte initialiser at offset 6 keeps
    /// only its first 2 bytes.
    /// </summary>
    static List<byte> InitImage(List<GlobalVar> variables, long size = -1) {
        /* The declared size bounds both the allocation and the placements. */
        var image = new List<byte>();
        if (size >= 0)
            image.AddRange(new byte[Math.Min(size, MAX_INIT)]);
        foreach (var v in variables) {
            long off = v.Offset;
            if (off < 0 || off > MAX_INIT)
                continue;
            var data = InitBytes(v);
            if (size >= 0) {
                // An offset past the allocated image leaves no room, so nothing of that variable
                // is written.
                long room = image.Count - off;
                if (room < 0)
                    room = 0;
                if (data.Count > room)
                    data = data.GetRange(0, (int)room);
            }
            long end = off + data.Count;
            // A placement ending past MAX_INIT is dropped whole rather than cut; only a negative
            // size lets this happen.
            if (end > MAX_INIT)
                continue;
            if (end > image.Count)
                image.AddRange(new byte[end - image.Count]);
            for (int i = 0; i < data.Count; i++)
                image[(int)off + i] = data[i];
        }
        return image;
    }

    /// <summary>
    /// <c>True</c> if <paramref name="got"/> equals <paramref name="want"/> or
    /// differs only after a name's terminator inside the name pool.
    /// </summary>
    public static bool DeadPaddingOnly(byte[] got, byte[] want) {
        bool identical = got.Length == want.Length && Same(got, want);
        if (got.Length != want.Length || identical)
            return identical;
        long infoSz, poolBase, poolSz;
        try {
            // The layout is read from want alone. Its first word is the variable block's byte
            // length, giving floor(length/12) entries, and the name pool's length word follows
            // that block. A read past the end throws and yields false.
            infoSz = Prim.FloorDiv(Prim.UnpackI32(want, 0), VarFileFormat.VAR_ENTRY);
            poolBase = 4 + infoSz * VarFileFormat.VAR_ENTRY;
            poolSz = Prim.UnpackI32(want, poolBase);
            poolBase += 4;
        } catch (Exception) {
            return false;
        }
        // The check applies only when the pool holds exactly one 30-byte name per entry and
        // nothing after them.
        if (poolSz != infoSz * VarFileFormat.NAME_ENTRY)
            return false;
        // Each differing byte must lie in the pool, with a NUL in want earlier in the same name.
        // Example: for an entry "AB" followed by NUL, a difference at entry offset 5 passes
        // because want has 0 at offset 2; one at offset 0 or 1 does not.
        for (long i = 0; i < want.Length; i++) {
            if (got[i] == want[i])
                continue;
            if (!(poolBase <= i && i < poolBase + poolSz))
                return false;
            long entry = poolBase + (i - poolBase) / VarFileFormat.NAME_ENTRY * VarFileFormat.NAME_ENTRY;
            long off = (i - poolBase) % VarFileFormat.NAME_ENTRY;
            bool pad = false;
            for (int j = 0; j < off; j++) {
                if (want[(int)(entry + j)] == 0) {
                    pad = true;
                    break;
                }
            }
            if (!pad)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Assumes b is at least as long as a; the only caller checks for equal lengths first.
    /// </summary>
    static bool Same(byte[] a, byte[] b) {
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i])
                return false;
        return true;
    }

    /// <summary>Serialize a <see cref="VarFile"/> to save format.</summary>
    public static byte[] Write(VarFile vf) {
        var body = new List<byte>();
        var varBlock = new List<byte>();
        foreach (var g in vf.Variables) {
            // Count keeps its low 30 bits and Dims its low 2 bits in the top two, so Count 10 with
            // Dims 1 packs to 0x4000000A.
            long packed = (g.Count & 0x3FFF_FFFFL) | ((g.Dims & 0x3L) << 30);
            Prim.PackU32(varBlock, g.Offset & 0xFFFF_FFFFL);
            Prim.PackU32(varBlock, packed);
            Prim.PackU16(varBlock, g.TypeId & 0xFFFF);
            Prim.PackU16(varBlock, g.Flags & 0xFFFF);
        }
        Prim.PackI32(body, varBlock.Count);
        body.AddRange(varBlock);

        var pool = new List<byte>();
        foreach (var g in vf.Variables) {
            byte[] enc = EncodeText(g.Name);
            // At most 29 name bytes are kept, so a freshly written entry always ends in at least
            // one NUL.
            int n = Math.Min(enc.Length, VarFileFormat.NAME_ENTRY - 1);
            byte[] kept = g.RawName;
            // A stored 30-byte entry that still spells the same name up to its first NUL is
            // written back whole, keeping the bytes after the terminator.
            if (kept.Length == VarFileFormat.NAME_ENTRY && FirstFieldEquals(kept, enc, n)) {
                pool.AddRange(kept);
                continue;
            }
            for (int i = 0; i < n; i++)
                pool.Add(enc[i]);
            for (int i = n; i < VarFileFormat.NAME_ENTRY; i++)
                pool.Add(0);
        }
        // NameTail follows the fixed entries and counts toward the pool length.
        pool.AddRange(vf.NameTail);
        Prim.PackI32(body, pool.Count);
        body.AddRange(pool);

        var info2 = new List<byte>();
        var infoPool = new List<byte>();
        bool wrote = false;
        // Stored info rows take precedence; the per-variable texts below are used only when there
        // are none.
        if (vf.Info2.Count > 0) {
            foreach (var row in vf.Info2) {
                Prim.PackU32(info2, row.Offset & 0xFFFF_FFFFL);
                // These fields are range-checked, not masked, so out-of-width values throw.
                Prim.PackU32(info2, row.Cst);
                Prim.PackU32(info2, row.Help);
                Prim.PackU16(info2, row.F1);
                Prim.PackU16(info2, row.F2);
                Prim.PackU32(info2, row.P2);
                if (row.Cst != 0) {
                    infoPool.AddRange(EncodeText(row.EnumText));
                    infoPool.Add(0);
                }
                if (row.Help != 0) {
                    infoPool.AddRange(EncodeText(row.HelpText));
                    infoPool.Add(0);
                }
            }
            // The string pool written is the stored Info2Strings; its declared length is
            // Info2StringsLen, or the actual length when that is negative.
            infoPool = new List<byte>(vf.Info2Strings);
            long infoPoolLen = vf.Info2StringsLen;
            if (infoPoolLen < 0)
                infoPoolLen = infoPool.Count;
            Prim.PackI32(body, info2.Count);
            Prim.PackI32(body, infoPoolLen);
            body.AddRange(info2);
            body.AddRange(infoPool);
            wrote = true;
        }
        if (!wrote) {
            foreach (var g in vf.Variables) {
                if (g.EnumText.Length == 0 && g.HelpText.Length == 0)
                    continue;
                var (f1, f2, p2) = g.RawInfo2;
                var (pCst, pHlp) = g.RawPtrs;
                Prim.PackU32(info2, g.Offset & 0xFFFF_FFFFL);
                // A stored pointer is reused; otherwise 1 marks text as present and 0 as absent.
                Prim.PackU32(info2, pCst != 0 ? pCst : (g.EnumText.Length > 0 ? 1L : 0));
                Prim.PackU32(info2, pHlp != 0 ? pHlp : (g.HelpText.Length > 0 ? 1L : 0));
                Prim.PackU16(info2, f1);
                Prim.PackU16(info2, f2);
                Prim.PackU32(info2, p2);
                // Strings follow row order, enum text before help text, each NUL-terminated.
                if (g.EnumText.Length > 0) {
                    infoPool.AddRange(EncodeText(g.EnumText));
                    infoPool.Add(0);
                }
                if (g.HelpText.Length > 0) {
                    infoPool.AddRange(EncodeText(g.HelpText));
                    infoPool.Add(0);
                }
            }
            Prim.PackI32(body, info2.Count);
            Prim.PackI32(body, infoPool.Count);
            body.AddRange(info2);
            body.AddRange(infoPool);
        }

        var imgData = InitImage(vf.Variables, vf.InitLen);
        Prim.PackI32(body, imgData.Count);
        body.AddRange(imgData);

        // Padded with zeros to exactly MAX_TRACKS words; any entries beyond that are not written.
        var tracks = new List<long>(vf.InitFunctions);
        while (tracks.Count < VarFileFormat.MAX_TRACKS)
            tracks.Add(0);
        for (int i = 0; i < VarFileFormat.MAX_TRACKS; i++)
            Prim.PackU32(body, tracks[i] & 0xFFFF_FFFFL);

        // HasInstanceBlock keeps an empty block present, written as a zero count.
        if (vf.InstanceFunctions.Count > 0 || vf.HasInstanceBlock) {
            Prim.PackI32(body, vf.InstanceFunctions.Count);
            foreach (long o in vf.InstanceFunctions)
                Prim.PackU32(body, o & 0xFFFF_FFFFL);
        }

        return body.ToArray();
    }

    /// <summary>
    /// Example: a kept entry "HP" followed by NUL and other bytes matches encoded "HP" with keep 2,
    /// while a kept "HPX" does not.
    /// </summary>
    static bool FirstFieldEquals(byte[] kept, byte[] encoded, int keep) {
        int nul = Array.IndexOf(kept, (byte)0);
        if (nul < 0)
            nul = kept.Length;
        if (nul != keep)
            return false;
        for (int i = 0; i < keep; i++)
            if (kept[i] != encoded[i])
                return false;
        return true;
    }

    static string TypeNameOf(long typeId) => TypeNameById.TryGetValue(typeId, out var name) ? name : "";

    /// <summary>
    /// If two names share an id, the one enumerated last wins.
    /// </summary>
    static Dictionary<long, string> BuildTypeNameById() {
        var byId = new Dictionary<long, string>(Tables.Types.Count);
        foreach (KeyValuePair<string, int> kv in Tables.Types)
            byId[kv.Value] = kv.Key;
        return byId;
    }

    static readonly Dictionary<long, string> TypeNameById = BuildTypeNameById();
}
