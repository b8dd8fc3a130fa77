namespace RenneTro.Exambro
{
    /// <summary>
    /// Model for forbidden process information used inside the UI and logic.
    /// </summary>
    public class ForbiddenProcessInfo
    {
        public int Pid { get; set; }
        public string ProcessName { get; set; }
        public string Category { get; set; }

        public ForbiddenProcessInfo(int pid, string name, string category)
        {
            Pid = pid;
            ProcessName = name;
            Category = category;
        }
    }
}
