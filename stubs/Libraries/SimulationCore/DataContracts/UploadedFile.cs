// Stand-in for the outside library torneTec.Veos.Libraries.SimulationCore (data contracts); not the real product.
namespace torneTec.Veos.Libraries.SimulationCore.DataContracts
{
    /// <summary>A file a client uploaded: where it came from and where it lies locally.</summary>
    public class UploadedFile(string originalFilePath, string localFilePath)
    {
        public string OriginalFilePath { get; } = originalFilePath;
        public string LocalFilePath { get; } = localFilePath;
    }
}
