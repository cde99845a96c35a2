/*
 * Plain data holder for a product's numeric id, short code and display name, with no logic of its
 * own.
 */
namespace PayrollServer
{
    public class Product
    {
        public Product() {
        }
        public uint Id {
            get;
            set;
        }
        public string Code {
            get;
            set;
        }
        public string Name {
            get;
            set;
        }
    }
}
