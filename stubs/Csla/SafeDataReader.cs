// Stand-in for the CSLA data reader wrapper (not served by NuGet): a NULL reads as Guid.Empty,
// "" or false.
using System;
using System.Data;

namespace Csla.Data
{
    public class SafeDataReader : IDisposable
    {
        private readonly IDataReader _reader;

        public SafeDataReader(IDataReader reader)
        {
            _reader = reader;
        }

        public bool Read()
        {
            return _reader.Read();
        }

        public Guid GetGuid(string name)
        {
            int i = _reader.GetOrdinal(name);
            return _reader.IsDBNull(i) ? Guid.Empty : _reader.GetGuid(i);
        }

        public string GetString(string name)
        {
            int i = _reader.GetOrdinal(name);
            return _reader.IsDBNull(i) ? string.Empty : _reader.GetString(i);
        }

        public bool GetBoolean(string name)
        {
            int i = _reader.GetOrdinal(name);
            return !_reader.IsDBNull(i) && _reader.GetBoolean(i);
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }

    public class DataReaderException : Exception
    {
        public DataReaderException(Exception innerException) : base(innerException.Message, innerException)
        {
        }
    }
}
