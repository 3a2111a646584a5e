/*
 * Generic message envelope: a name, a numeric code, a key and a payload of type T.
 */
namespace DRATARO.Entity
{
    public class Event<T>
    {
        public string name;
        public int code;
        public string key;
        public T data;
    }
}
