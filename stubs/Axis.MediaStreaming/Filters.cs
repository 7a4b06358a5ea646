// Stand-in for the Axis.MediaStreaming assembly: the filter interfaces of a media pipeline.
using System.Collections.Generic;

namespace Axis.MediaStreaming
{
    /// <summary>
    /// Describes a filter and the filters it hands on to or reads from.
    /// </summary>
    public class FilterInfo
    {
        public FilterInfo(string name, int id)
            : this(name, id, new Dictionary<string, string>(), new FilterInfo[0])
        {
        }

        public FilterInfo(string name, int id, IReadOnlyList<FilterInfo> connectedFilters)
            : this(name, id, new Dictionary<string, string>(), connectedFilters)
        {
        }

        public FilterInfo(string name, int id, IDictionary<string, string> parameters)
            : this(name, id, parameters, new FilterInfo[0])
        {
        }

        public FilterInfo(
            string name, int id, IDictionary<string, string> parameters, IReadOnlyList<FilterInfo> connectedFilters)
        {
            this.Name = name;
            this.Id = id;
            this.Parameters = parameters;
            this.ConnectedFilters = connectedFilters;
        }

        public string Name { get; }

        public int Id { get; }

        public IDictionary<string, string> Parameters { get; }

        public IReadOnlyList<FilterInfo> ConnectedFilters { get; }
    }

    public interface IBaseFilter
    {
        FilterInfo GetFilterInfo();
    }

    public interface IWriteFilter<in T> : IBaseFilter
    {
        void Start();

        void Stop();

        void Write(T mediaItem);
    }

    /// <summary>
    /// Hands out frames one by one; null once the stream has ended.
    /// </summary>
    public interface IMediaFrameReader : IBaseFilter
    {
        void Start();

        MediaFrame Read();

        void EndStreaming();

        void AbortStreaming();
    }

    public interface IByteReadFilter : IBaseFilter
    {
        void Start();

        int Read(byte[] buffer, int offset, int count);

        byte[] Read();
    }

    /// <summary>
    /// Reads spans of a requested size; a shorter span means the end of the data.
    /// </summary>
    public interface IDataSpanReadFilter : IBaseFilter
    {
        void Start();

        DataSpan Read(uint size);
    }
}
