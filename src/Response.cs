/*
 * Generic container for a reply's status, data and error code. Parse does nothing here, so
 * subclasses override it to fill Status and Data. The transmit methods create instances through
 * the parameterless constructor.
 */
namespace ChipEncoding
{
    public class Response<TData, TStatus> : IResponse
    {
        public int ErrorCode { get; set; }

        public TStatus Status { get; set; }

        public TData Data { get; set; }

        public Response()
        {
            Status = default(TStatus);
            Data = default(TData);
        }

        public Response(int errorCode) : this()
        {
            ErrorCode = errorCode;
        }

        public Response(TStatus status, TData data)
        {
            Status = status;
            Data = data;
        }

        public virtual void Parse(byte[] data)
        {
        }
    }
}
