// Stand-in for the iRacing SDK wrapper IRSDKSharper (not served by any registry): the telemetry
// readers (by variable name, as the sim's telemetry header names them) and the session info.
namespace IRSDKSharper;

public sealed class IRacingSdkData
{
    /// <summary>The values of the moment, each variable as an array (one entry for scalars).</summary>
    internal Dictionary<string, double[]> Values { get; set; } = new();

    public IRacingSdkSessionInfo SessionInfo { get; internal set; } = new();

    double[] Var(string name) =>
        Values.TryGetValue(name, out var v) ? v : throw new KeyNotFoundException($"No telemetry variable '{name}'");

    public int GetInt(string name, int index = 0) => (int)Var(name)[index];
    public float GetFloat(string name, int index = 0) => (float)Var(name)[index];
    public double GetDouble(string name, int index = 0) => Var(name)[index];
    public bool GetBool(string name, int index = 0) => Var(name)[index] != 0;
    public uint GetBitField(string name, int index = 0) => (uint)(long)Var(name)[index];

    public int GetIntArray(string name, int[] array, int index, int count) => Fill(name, array, index, count, v => (int)v);
    public int GetFloatArray(string name, float[] array, int index, int count) => Fill(name, array, index, count, v => (float)v);
    public int GetBoolArray(string name, bool[] array, int index, int count) => Fill(name, array, index, count, v => v != 0);
    public int GetBitFieldArray(string name, uint[] array, int index, int count) => Fill(name, array, index, count, v => (uint)(long)v);

    /// <summary>Copies up to <paramref name="count"/> entries from entry <paramref name="index"/> on; returns how many.</summary>
    int Fill<T>(string name, T[] array, int index, int count, Func<double, T> convert)
    {
        var v = Var(name);
        var i = 0;
        for (; i < count && index + i < v.Length && i < array.Length; i++)
            array[i] = convert(v[index + i]);
        return i;
    }
}
