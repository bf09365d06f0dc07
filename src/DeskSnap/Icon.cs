namespace DeskSnap
{
    // The mod's own icon
    internal static class Icon
    {
        // 16x16 cells, a letter a colour and `.` left empty
        public static readonly string[] Pixels =
        {
            "................", "................", "..KKKKKKK.......", "..KLLUUUK..N.N..", "..KLUUUUK..NNN..",
            "..KUUUUUK...n...", "..KKKKKKK.KOOOK.", ".....D.....KOK..", "KKKKKKKKKKKKKKKK",
            "KbbbbbbbbbbbbbbK", "KKKKKKKKKKKKKKKK", ".KBK.....KBBBBK.", ".KBK.....KBddBK.",
            ".KBK.....KBBBBK.", ".KBK.....KBddBK.", ".KKK.....KKKKKK."
        };
    }
}
