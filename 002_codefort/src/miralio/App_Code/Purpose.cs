/*
 * Describes a purpose with an id, a name, integer encryption and priority values, and a
 * description. Each is a read-write property over its own field, with no validation.
 */
namespace miralio.App_Code
{
    public sealed class Purpose
    {
        private int id;
        private string name;
        private int encryption;
        private int priority;
        private string description;

        public int Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public int Encryption
        {
            get
            {
                return this.encryption;
            }
            set
            {
                this.encryption = value;
            }
        }

        public int Priority
        {
            get
            {
                return this.priority;
            }
            set
            {
                this.priority = value;
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
            }
        }

        /// <summary>
        /// Returns Name, so anywhere a Purpose is turned into text shows its name, for example an
        /// items control without a display template. If Name was never set, this returns null.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
