/*
 * Keeps a string-keyed dictionary of arbitrary values, loaded from a binary file in the
 * constructor and written back only when SaveUserData is called. Setting, removing and clearing
 * change memory alone until the next save. Every member takes one static lock shared by all
 * instances, so calls from different threads run one at a time, even across objects bound to
 * different files. A missing file leaves the dictionary empty, and read or write failures are
 * logged and reported as false rather than thrown.
 */
using Norvilin.Robobase.Protocol;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace Norvilin.Robobase
{
    public class FileUserData : IUserData
    {
        /// <summary>
        /// Static, so every instance shares this one lock.
        /// </summary>
        private static readonly object _lock = new object();

        private readonly NLog.ILogger logger;
        private string _userDataFileName;
        /// <summary>
        /// Starts empty, so a missing or unreadable file yields no entries; a successful load
        /// replaces the whole dictionary.
        /// </summary>
        private Dictionary<string, object> _userData = new Dictionary<string, object>();

        public FileUserData(string fileName,  ILogger logger)
        {
            _userDataFileName = fileName;
            this.logger = logger;
            // The load result is discarded here; callers cannot tell an absent file from an empty
            // one.
            LoadUserData();
        }


        private bool LoadUserData()
        {
            lock (_lock)
            {
                try
                {
                    // An absent file returns false without writing a log entry.
                    if (!File.Exists(_userDataFileName)) { return false; }
                    var f = File.ReadAllBytes(_userDataFileName);
                    _userData = Serializer.BinraryDeserializeObject<Dictionary<string, object>>(f);
                    return true;
                }
                catch (Exception e)
                {
                    logger.Error("LoadUserData Failed " + e.Message);
                    return false;
                }
            }
        }

        public object GetUserData(string propertyName)
        {
            lock (_lock)
            {
                if (_userData.TryGetValue(propertyName, out var o))
                {
                    return o;
                }

                // Null is returned both for a missing key and for a key stored with a null value;
                // IsExist tells the two apart.
                return null;
            }
        }

        public bool IsExist(string propertyName)
        {
            lock (_lock)
            {
                return _userData.ContainsKey(propertyName);
            }
        }

        public void SetUserData(string propertyName, object propertValue)
        {
            lock (_lock)
            {
                // Upsert: an existing key is overwritten and a new key is added.
                if (_userData.TryGetValue(propertyName, out var _))
                {
                    _userData[propertyName] = propertValue;
                }
                else
                {
                    _userData.Add(propertyName, propertValue);
                }
            }
        }

        public void ClearUserData()
        {
            lock (_lock)
            {
                _userData.Clear();
            }
        }

        public void RemoveUserData(string propertyName)
        {
            lock (_lock)
            {
                _userData.Remove(propertyName);
            }
        }

        public bool SaveUserData()
        {
            lock (_lock)
            {
                FileStream stream = null;
                try
                {
                    // FileMode.Create truncates an existing file as soon as the stream opens,
                    // before serialization runs.
                    stream = new FileStream(_userDataFileName, FileMode.Create);
                    var data = Serializer.BinrarySerializeObject(_userData);
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                    return true;
                }
                catch (Exception e)
                {
                    logger.Error("SaveUserData Failed " + e.Message);
                    // The stream is closed here only if it was opened, so the file handle is
                    // released before returning false.
                    if (stream != null)
                    {
                        stream.Close();
                    }
                    return false;
                }
            }
        }
    }
}
