using System;

public class StringExt
{
    public static char ElementAt(String input, int index)
    {
        // A negative index passes this check and reaches the string indexer.
        if (index < input.Length)
            return input[index];
        else
            throw new IndexOutOfRangeException();
    }
}
