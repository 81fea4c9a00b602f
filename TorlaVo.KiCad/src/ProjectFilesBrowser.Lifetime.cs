namespace TorlaVo.KiCad;

public sealed partial class ProjectFilesBrowser : IDisposable
{
	/// <summary>The window closed: no further source, download or cancel requests reach it.</summary>
	public void Dispose()
	{
		SourceRequested = null;
		DownloadRequested = null;
		CancelDownloadRequested = null;
	}
}
