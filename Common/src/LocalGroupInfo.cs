namespace Common
{
    /// <summary>
    /// This user's place in the group it joined.
    /// </summary>
    public class LocalGroupInfo
    {
        public string code;
        public string name;
        public string userId;
        public bool isChiefUser;
    }
}
