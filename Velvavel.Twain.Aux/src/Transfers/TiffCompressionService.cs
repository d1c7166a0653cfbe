/*
 * Maps compression names or numeric ids onto TiffCompression values that a TiffCodecRegistry can
 * handle. It compresses pixel data through the registered codec and lets callers add or replace
 * codecs. Built-ins are the values a freshly created registry supports, computed once per process.
 * GetSupported uses that set to flag which supported entries are built in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Velvavel.Tiff.Core;
using Velvavel.Twain.Aux.Contracts;

namespace Velvavel.Twain.Aux.Transfers {

    /// <summary>
    /// Owns TIFF compression registry and discovery.
    /// </summary>
    public sealed class TiffCompressionService : ITiffCompressionService {

        /// <summary>
        /// BuildBuiltIns probes a separate default registry, so codecs added to any instance later
        /// never count as built-in.
        /// </summary>
        private static readonly HashSet<TiffCompression> BuiltIns = BuildBuiltIns();

        private readonly TiffCodecRegistry _registry;

        public TiffCompressionService()
            : this(new TiffCodecRegistry()) {
        }

        public TiffCompressionService(TiffCodecRegistry registry) {
            _registry=registry??throw new ArgumentNullException(nameof(registry));
        }

        public TiffCodecRegistry Registry {
            get { return _registry; }
        }

        /// <summary>
        /// Only defined enum members that the registry supports are listed, ordered by numeric id.
        /// </summary>
        public IReadOnlyList<TiffCompressionInfo> GetSupported() {
            return Enum.GetValues(typeof(TiffCompression))
                .Cast<TiffCompression>()
                .Where(_registry.Contains)
                .Select(value=>new TiffCompressionInfo {
                    Id=(int)value,
                    Name=Enum.GetName(typeof(TiffCompression), value)??((int)value).ToString(),
                    IsBuiltIn=BuiltIns.Contains(value)
                }).OrderBy(info=>info.Id)
                .ToArray();
        }

        /// <summary>
        /// Blank input resolves to None without consulting the registry. Otherwise the enum name,
        /// or a numeric string accepted by Enum.TryParse, is tried first, and integer parsing
        /// second. A value the registry lacks throws, with the supported names listed in the
        /// message.
        /// </summary>
        public TiffCompression Resolve(string nameOrId, out string canonicalName) {
            if(string.IsNullOrWhiteSpace(nameOrId)) {
                canonicalName=TiffCompression.None.ToString();
                return TiffCompression.None;
            }

            TiffCompression compression;
            if(!Enum.TryParse<TiffCompression>(nameOrId, ignoreCase: true, out compression) || !_registry.Contains(compression)) {
                int numericValue;
                if(!int.TryParse(nameOrId, out numericValue) || !_registry.Contains((TiffCompression)(ushort)numericValue)) {
                    throw new NotSupportedException(
                        "TIFF compression is not supported: "+nameOrId+". Supported: "+
                        string.Join(", ", GetSupported().Select(item=>item.Name))+".");
                }
                // The (ushort) cast keeps only the low 16 bits of the parsed integer.
                compression=(TiffCompression)(ushort)numericValue;
            }

            // The canonical name is the enum member name, or the decimal id when the value has no
            // defined name.
            canonicalName=Enum.GetName(typeof(TiffCompression), compression)??((int)compression).ToString();
            return compression;
        }

        public byte[] Compress(TiffCompression compression, byte[] pixels, TiffCodecContext context) {
            // None returns the caller's own array rather than a copy.
            if(compression==TiffCompression.None)
                return pixels;
            if(!_registry.Contains(compression))
                throw new NotSupportedException("TIFF compression is not supported: "+compression+".");
            return _registry.Get(compression).Compress(pixels, context);
        }

        /// <summary>
        /// When a codec already exists for that compression, it is replaced only if allowOverride
        /// is true; otherwise the call throws.
        /// </summary>
        public void Register(ITiffCompressionCodec codec, bool allowOverride) {
            if(codec==null)
                throw new ArgumentNullException(nameof(codec));
            if(_registry.Contains(codec.Compression)) {
                if(!allowOverride) {
                    throw new InvalidOperationException(
                        "A TIFF codec is already registered for "+codec.Compression+".");
                }
                _registry.RegisterOrReplace(codec);
            }
            else {
                _registry.Register(codec);
            }
        }

        private static HashSet<TiffCompression> BuildBuiltIns() {
            var probe=new TiffCodecRegistry();
            return new HashSet<TiffCompression>(Enum.GetValues(typeof(TiffCompression))
                .Cast<TiffCompression>()
                .Where(probe.Contains));
        }
    }
}
