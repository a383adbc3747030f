// Plain stand-in for the Unity engine's UnityEngine.Networking types that UnityKit drives by
// reflection: sending a request copies the file its url names to the download handler's path.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        private readonly string _url;

        public UnityWebRequest(string url)
        {
            _url = url;
        }

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError
        }

        public DownloadHandlerFile downloadHandler { get; set; }

        public Result result { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(downloadHandler.Path));
                File.Copy(_url, downloadHandler.Path, true);
                result = Result.Success;
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            return new UnityWebRequestAsyncOperation();
        }
    }

    public class UnityWebRequestAsyncOperation
    {
        public bool isDone => true;
    }

    public class DownloadHandlerFile
    {
        public DownloadHandlerFile(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }
}
