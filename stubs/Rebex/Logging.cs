// Stand-in for the library's logging types, which can't be had here: FileLogWriter appends
// timestamped lines to its file.
using System;
using System.IO;

namespace Rebex
{
    public enum LogLevel
    {
        Debug,
    }

    public interface ILogWriter
    {
        void Write(LogLevel level, Type objectType, int objectId, string area, string message);
    }

    public class FileLogWriter : ILogWriter
    {
        private readonly string _path;

        public FileLogWriter(string path)
        {
            _path = path;
        }

        public void Write(LogLevel level, Type objectType, int objectId, string area, string message)
        {
            string source = objectType == null ? "" : objectType.Name + "(" + objectId + ") ";
            File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + source + area + ": " + message + Environment.NewLine);
        }
    }
}
