namespace jalmeRo._Tipos
{
    /// <summary>
    /// Values are explicit, so reordering members never changes them.
    /// </summary>
    public enum Product_Data
    {
        iGestion = 1001,
        norraRix = 2020,
        iCounter = 3300,
        iSign = 4000,
        iAPI = 5005
    }

    public class Key_Values
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
