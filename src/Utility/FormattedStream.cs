using System;
using System.IO;
using System.IO.Compression;

namespace Obtanix.Utility
{
    /// <summary>
    /// A write-only stream that takes encoded bytes (GZip) and, when closed, writes the decoded bytes into the
    /// stream it wraps and closes that one. A SID file read from a device is thus stored as plain XML.
    /// Bytes that cannot be decoded are dropped (traced), so the file is left incomplete and fails to parse.
    /// </summary>
    public class FormattedStream : Stream
    {
        public enum FormatTypes
        {
            GZip
        }

        private readonly Stream _target;
        private MemoryStream _encoded = new MemoryStream();

        public FormattedStream(Stream target, FormatTypes format, int formatVersion)
        {
            if (format != FormatTypes.GZip || formatVersion != 1)
            {
                throw new NotSupportedException("Unsupported format " + format + " version " + formatVersion);
            }
            _target = target;
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return _encoded != null; } }
        public override long Length { get { return _encoded.Length; } }

        public override long Position
        {
            get { return _encoded.Position; }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_encoded == null)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            _encoded.Write(buffer, offset, count);
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _encoded != null)
            {
                try
                {
                    _encoded.Position = 0;
                    using (var decoder = new GZipStream(_encoded, CompressionMode.Decompress))
                    {
                        decoder.CopyTo(_target);
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("FormattedStream: data could not be decoded: " + e.Message, "Servlink");
                }
                finally
                {
                    if (_target.CanSeek)
                    {
                        _target.SetLength(_target.Position);
                    }
                    _target.Dispose();
                    _encoded = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
