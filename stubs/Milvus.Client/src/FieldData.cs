// Stand-in for the column types of the Milvus.Client package (not served here): one column of
// values per field, as WslContainerd.Milvus (011) builds and reads them.
namespace Milvus.Client;

public abstract class FieldData
{
    protected FieldData(string name) => Name = name;

    public string Name { get; }

    internal abstract int RowCount { get; }

    internal abstract object GetValue(int row);
}

public class FieldData<TData> : FieldData
{
    public FieldData(string name, IReadOnlyList<TData> data) : base(name) => Data = data;

    public IReadOnlyList<TData> Data { get; }

    internal override int RowCount => Data.Count;

    internal override object GetValue(int row) => Data[row]!;
}

public sealed class FloatVectorFieldData : FieldData<ReadOnlyMemory<float>>
{
    public FloatVectorFieldData(string name, IReadOnlyList<ReadOnlyMemory<float>> data) : base(name, data) { }

    internal override object GetValue(int row) => Data[row].ToArray();
}
