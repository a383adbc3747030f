/*
 * Named user-data store with get, set, an existence check, single and full removal, and
 * SaveUserData returning a bool.
 */
namespace Norvilin.Robobase
{
    public interface IUserData
    {
        object GetUserData(string propertyName);
        bool IsExist(string propertyName);
        void SetUserData(string propertyName, object propertValue);
        void ClearUserData();
        void RemoveUserData(string propertyName);
        bool SaveUserData();
    }
}
