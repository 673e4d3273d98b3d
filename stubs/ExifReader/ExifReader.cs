// Stand-in for the ExifReader library, which can't be had here: the EXIF properties of an image file, read with
// Magick.NET (without decoding the pixels).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ImageMagick;

namespace ExifReader
{
    /// <summary>EXIF tag ids (any id is a value of this type).</summary>
    public enum ExifTag : ushort
    {
    }

    /// <summary>A property's values, all of one type.</summary>
    public class ExifValue
    {
        public Type ValueType { get; internal set; }
        public int Count { get; internal set; }
        public IEnumerable Values { get; internal set; }
    }

    public class ExifProperty
    {
        public ExifTag ExifTag => (ExifTag)RawExifTagId;
        public ushort RawExifTagId { get; internal set; }
        public string ExifPropertyName { get; internal set; }
        public ExifValue ExifValue { get; internal set; }

        /// <summary>The values, comma-separated.</summary>
        public override string ToString()
        {
            return string.Join(", ", ExifValue.Values.Cast<object>());
        }
    }

    public class ExifReader : IDisposable
    {
        private readonly ReadOnlyCollection<ExifProperty> properties;

        public ExifReader(string fileName)
        {
            List<ExifProperty> read = new List<ExifProperty>();
            using (MagickImage image = new MagickImage())
            {
                image.Ping(fileName);
                IExifProfile profile = image.GetExifProfile();
                foreach (IExifValue value in profile?.Values ?? Enumerable.Empty<IExifValue>())
                {
                    object raw = value.GetValue();
                    if (raw == null)
                    {
                        continue;
                    }
                    object[] values = raw is string || !(raw is Array) ? new[] { raw } : ((Array)raw).Cast<object>().ToArray();
                    values = values.Select(v => v is Rational r ? r.ToDouble() : v is SignedRational s ? s.ToDouble() : v is Number n ? (uint)n : v).ToArray();
                    read.Add(new ExifProperty
                    {
                        RawExifTagId = (ushort)value.Tag,
                        ExifPropertyName = value.Tag.ToString(),
                        ExifValue = new ExifValue { ValueType = values.Length > 0 ? values[0].GetType() : typeof(byte), Count = values.Length, Values = values }
                    });
                }
            }
            properties = read.AsReadOnly();
        }

        public ReadOnlyCollection<ExifProperty> GetExifProperties()
        {
            return properties;
        }

        public void Dispose()
        {
        }
    }
}
