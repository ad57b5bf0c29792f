/*
 * Single shared holder of the current user, which starts as User.Operator. Login replaces the user
 * through Set, raises EventLogin with the new user and returns true in every case.
 */
using GalaSoft.MvvmLight;

namespace IxleBex
{
    class UserManager : ViewModelBase // singleton
    {
        private static readonly UserManager _instance = new UserManager();
        public static UserManager Instance { get { return _instance; } }

        private User _currentUser;
        public User CurrentUser {
            get { return _currentUser; }
            private set { Set(ref _currentUser, value); }
        }

        public delegate void LoginHandler(User user);
        public event LoginHandler EventLogin;
        private void OnLogin(User user) { EventLogin?.Invoke(user); }

        private UserManager()
        {
            // Nothing can subscribe to PropertyChanged before the constructor ends, so this Set
            // notifies no one.
            CurrentUser = User.Operator;
        }

        public bool Login(User user)
        {
            CurrentUser = user;
            // EventLogin fires even when the same user logs in again, although Set then raises no
            // PropertyChanged.
            OnLogin(_currentUser);
            return true;
        }
    }
}
