/*
 * Holds a user's name, avatar image, email and phone as get/set properties over backing fields,
 * with no checks, so null or empty values are stored as given.
 */
namespace miralio.App_Code
{
    public sealed class User
    {
        private string _name;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        private System.Windows.Media.Imaging.BitmapSource _avatar;

        public System.Windows.Media.Imaging.BitmapSource Avatar
        {
            get { return _avatar; }
            set { _avatar = value; }
        }
        private string _email;

        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }
        private string _phone;

        public string Phone
        {
            get { return _phone; }
            set { _phone = value; }
        }
    }
}
