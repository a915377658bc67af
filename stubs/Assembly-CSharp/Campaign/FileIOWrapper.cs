// Stand-in for the game's file service (FileIOWrapper, FileHandlingFileType), written from the plug-in's calls.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

namespace Landfall.TABS
{
    public enum FileHandlingFileType
    {
        Method2
    }

    // Reads and writes files and answers through callbacks, at once.
    public partial class FileIOWrapper : MonoBehaviour
    {
        public void SerializeWithBinaryFormatter<T>(string path, T data, FileHandlingFileType type, Action<Exception> done)
        {
            Exception error = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (FileStream stream = File.Create(path))
                {
                    new BinaryFormatter().Serialize(stream, data);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            done?.Invoke(error);
        }

        public void FileExists(string path, FileHandlingFileType type, Action<bool> done)
        {
            done?.Invoke(File.Exists(path));
        }

        public void DeserializeWithBinaryFormatter<T>(string path, FileHandlingFileType type, Action<object, Exception> done)
        {
            object result = null;
            Exception error = null;
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    result = new BinaryFormatter().Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            done?.Invoke(result, error);
        }
    }
}
