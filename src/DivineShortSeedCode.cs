/*
 * Packs a run's seed, main and ally variant bytes, pyre byte and a 24-bit environment fingerprint
 * into a short text code, and parses such codes back. TryEncode lays the values into an 11-byte
 * payload, appends a CRC-8 of the first ten bytes, and writes the bytes five bits per character
 * from a 32-symbol alphabet after the prefix. Decode reverses the bit packing, rejects wrong
 * length, unknown characters, non-zero padding or a bad checksum, then resolves the catalog bytes.
 * The fingerprint only holds a hash of settings, so the caller must compare it with
 * EnvironmentFingerprint of its own context to detect a mismatch.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DivineWar
{
    internal sealed class DivineShortSeedCode
    {
        private const string Prefix = "DW2.";
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        private const int PayloadBytes = 11;
        /// <summary>
        /// 11 bytes are 88 bits; 88 / 5 gives 17 full characters with 3 bits left over, so an 18th
        /// character carries those 3 bits plus 2 zero padding bits.
        /// </summary>
        private const int BodyLength = 18;

        internal int Seed;
        internal int Fingerprint;
        internal DivineSeedCatalog.Variant Main;
        internal DivineSeedCatalog.Variant Ally;
        internal string Pyre;

        internal static bool IsCode(string text) =>
            text?.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) == true;

        internal static bool TryEncode(DivineSeedCode source, out string text)
        {
            text = null;
            // Any missing or uncatalogued piece makes the code impossible to produce, and the
            // caller gets false with text still null.
            if (source.RulesChanged || string.IsNullOrEmpty(source.ModVersion) ||
                string.IsNullOrEmpty(source.Rules) || source.ClassLevels.Length == 0 ||
                !DivineSeedCatalog.HasRecordedSlots(source.GameVersion) ||
                !DivineSeedCatalog.TryVariant(source.Main, source.MainChampion, out byte main) ||
                !DivineSeedCatalog.TryVariant(source.Ally, source.AllyChampion, out byte ally) ||
                source.Main == source.Ally || string.IsNullOrEmpty(source.Pyre) ||
                !DivineSeedCatalog.TryPyre(source.Pyre, out byte pyre)) return false;

            int fingerprint = EnvironmentFingerprint(source);
            var bytes = new byte[PayloadBytes];
            // Seed is stored little-endian in bytes 0 to 3, so a negative seed keeps its sign bit
            // in byte 3.
            for (int i = 0; i < 4; i++) bytes[i] = (byte)(source.Seed >> (i * 8));
            bytes[4] = main; bytes[5] = ally; bytes[6] = pyre;
            for (int i = 0; i < 3; i++) bytes[7 + i] = (byte)(fingerprint >> (i * 8));
            bytes[10] = Crc(bytes);

            var output = new StringBuilder(Prefix, Prefix.Length + BodyLength);
            uint buffer = 0;
            int bits = 0;
            foreach (byte value in bytes)
            {
                // The uint buffer keeps shifting left and drops high bits, but only the lowest
                // unread bits are ever read, so this does not matter.
                buffer = (buffer << 8) | value;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    output.Append(Alphabet[(int)(buffer >> bits) & 31]);
                }
            }
            // After all 11 bytes, 3 bits remain; shifting them left by 2 fills the final character
            // with zero low bits.
            if (bits > 0) output.Append(Alphabet[((int)buffer << (5 - bits)) & 31]);
            text = output.ToString();
            return true;
        }

        internal static DivineShortSeedCode Decode(string text)
        {
            text = text?.Trim();
            // Every parse failure throws InvalidDataException with a localised message; this one
            // covers wrong prefix or a body that is not exactly 18 characters.
            if (!IsCode(text) || text.Length != Prefix.Length + BodyLength) throw new InvalidDataException(DivineText.Get("seed.checksum"));
            var bytes = new byte[PayloadBytes];
            uint buffer = 0;
            int bits = 0;
            int count = 0;
            for (int i = Prefix.Length; i < text.Length; i++)
            {
                // Characters are upper-cased first, so lower-case codes decode the same.
                int value = Alphabet.IndexOf(char.ToUpperInvariant(text[i]));
                if (value < 0) throw new InvalidDataException(DivineText.Get("seed.checksum"));
                buffer = (buffer << 5) | (uint)value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes[count++] = (byte)(buffer >> bits);
                }
            }
            // The 2 padding bits left after 88 data bits must be zero, so only one text per
            // payload is accepted, and the trailing byte must match the CRC of bytes 0 to 9.
            if (((int)buffer & ((1 << bits) - 1)) != 0 || bytes[10] != Crc(bytes))
                throw new InvalidDataException(DivineText.Get("seed.checksum"));
            var main = DivineSeedCatalog.GetVariant(bytes[4]);
            var ally = DivineSeedCatalog.GetVariant(bytes[5]);
            string pyre = DivineSeedCatalog.GetPyre(bytes[6]);
            if (main is null || ally is null) throw new InvalidDataException(DivineText.Get("seed.shortMissingClanOrChampion"));
            if (pyre is null) throw new InvalidDataException(DivineText.Get("seed.shortMissingPyre"));
            if (main.Clan == ally.Clan) throw new InvalidDataException(DivineText.Get("seed.missingConditions"));
            return new DivineShortSeedCode
            {
                Seed = bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24),
                Main = main,
                Ally = ally,
                Pyre = pyre,
                Fingerprint = bytes[7] | (bytes[8] << 8) | (bytes[9] << 16)
            };
        }

        /// <summary>
        /// CRC-8 with polynomial 0x07 and initial value 0 over payload bytes 0 to 9; byte 10 is the
        /// checksum slot itself and is left out.
        /// </summary>
        private static byte Crc(byte[] bytes)
        {
            int crc = 0;
            for (int i = 0; i < 10; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++) crc = ((crc << 1) ^ ((crc & 0x80) == 0 ? 0 : 0x07)) & 0xFF;
            }
            return (byte)crc;
        }

        /// <summary>
        /// Serialises the settings that affect a run and keeps the low 24 bits of their SHA-256,
        /// matching the 3 fingerprint bytes of the payload.
        /// </summary>
        internal static int EnvironmentFingerprint(DivineSeedCode context)
        {
            using (var payload = new MemoryStream())
            using (var writer = new BinaryWriter(payload, Encoding.UTF8, true))
            {
                writer.Write(context.Classic);
                writer.Write(context.Level);
                // Null strings are written as empty, so null and "" give the same fingerprint.
                writer.Write(context.GameVersion ?? "");
                writer.Write(context.ModVersion ?? "");
                writer.Write(context.Rules ?? "");
                writer.Write(context.TrueFinalBossUnlocked);
                writer.Write(context.ClassLevels.Length);
                // Class levels and DLC ids are sorted first so that their input order does not
                // change the hash; mutators are hashed in the order given, so reordering them
                // changes the fingerprint.
                foreach (var row in context.ClassLevels.OrderBy(row => row.id, StringComparer.Ordinal))
                { writer.Write(row.id); writer.Write(row.level); }
                writer.Write(context.Dlcs.Length);
                foreach (int dlc in context.Dlcs.OrderBy(dlc => dlc)) writer.Write(dlc);
                writer.Write(context.Mutators.Length);
                foreach (string mutator in context.Mutators) writer.Write(mutator);
                writer.Flush();
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(payload.ToArray());
                    return hash[0] | (hash[1] << 8) | (hash[2] << 16);
                }
            }
        }
    }
}
