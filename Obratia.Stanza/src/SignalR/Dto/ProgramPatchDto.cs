/*
 * Pairs a program id and patch text with a Checksum hashed from the ttml argument, not from the
 * patch.
 */
using System;

namespace Obratia.Stanza.SignalR.Dto;

public class ProgramPatchDto
{
    public Guid Id { get; set; }
    public string Diff { get; set; }
    public int Checksum { get; set; }

    public ProgramPatchDto(Guid id, string ttml, string patch)
    {
        Id = id;
        Diff = patch;
        Checksum = JavaStringHash(ttml);
    }

    private int JavaStringHash(string str)
    {
        int result = 0;
        for (int i = 0; i < str.Length; i++)
        {
            // (result << 5) - result equals result * 31, the Java String.hashCode step, and it
            // wraps on overflow in an unchecked context; for "ab" it gives 97, then 97 * 31 + 98 =
            // 3105.
            result = (result << 5) - result + (int)str[i];
        }
        return result;
    }
}
