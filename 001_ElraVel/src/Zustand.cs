/*
 * A four-valued state enum whose default, zero value is Aus.
 */
namespace ElraVel
{
    public enum Zustand
    {
        Aus,
        Verbindet,
        Verbunden,
        Fehler,
    }
}
