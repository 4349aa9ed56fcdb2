/*
 * Five import formats; ToString yields the upper-case names, for example SCC.
 */
namespace Obratia.Stanza
{
    public enum ImportType
    {
        CAPTIONS,

        PAC,

        PLAINTEXT,

        SCC,

        MCC
    }
}
