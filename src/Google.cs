namespace GTrends
{
    /// <summary>
    /// ProcessKeywords and ProcessKeywords2 each hold one in a field; no member of it is called.
    /// </summary>
    class Google
    {
    }
}
