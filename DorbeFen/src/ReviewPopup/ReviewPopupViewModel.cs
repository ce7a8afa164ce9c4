/*
 * Matches a review session's files against a search query and turns the matches into popup rows,
 * either as a flat list or as a folder tree. ReviewPopupViewModel holds the session, the query,
 * the view mode, the set of collapsed folders and the selected row. Every change to these goes
 * through Refresh, which re-matches the session files and rebuilds Rows. Refresh then tries to
 * keep the selection on the same key, the next surviving row, or the same position. The
 * constructor subscribes to the session's Changed and ActiveFileActivated events, and Detach must
 * remove those handlers.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Input;

namespace DorbeFen.ReviewPopup;

public static class ReviewPopupFunctions
{
	/// <summary>
	/// Refresh and SelectAdjacentFile find the same file row again after a rebuild by comparing
	/// these keys.
	/// </summary>
	public static string GetRowKey(this ReviewedFile file) => "file:" + file.Path;

	public static bool IsInside(this ReviewedFile file, string folderPath) =>
		PathFunctions.IsSameOrSubdirectoryOf(file.Directory, folderPath);

	/// <summary>
	/// Zero or negative totals give an empty string, which makes HasLineCounts false when nothing
	/// was added or removed.
	/// </summary>
	public static string ToAddedLineText(this int count) => count > 0 ? $"+{count}" : "";

	public static string ToRemovedLineText(this int count) => count > 0 ? $"−{count}" : "";

	/// <summary>
	/// The index passed as order is the file's position in the session list, which flat mode uses
	/// to break score ties. Files that do not match are dropped.
	/// </summary>
	public static ImmutableList<ReviewedFileMatch> MatchReviewedFiles(this ImmutableList<ReviewedFile> files, string query)
	{
		return files
			.Select((file, order) => file.TryMatch(query, order, out ReviewedFileMatch match) ? match : null)
			.Where(match => match != null)
			.ToImmutableList();
	}

	/// <summary>
	/// A name match adds 1000 to its score and highlights only the name. A path match treats Path
	/// as Directory, a slash, then Name. With Directory "src/ui" (length 6), index 7 maps to name
	/// index 0, index 6 (the slash) is dropped by both filters, and indices below 6 become
	/// directory highlights.
	/// </summary>
	public static bool TryMatch(this ReviewedFile file, string query, int order, out ReviewedFileMatch result)
	{
		result = null;
		if (CamelHumps.TryMatchCamelHumps(file.Name, query, out var nameMatch))
		{
			result = new ReviewedFileMatch(file, order, nameMatch.Score + 1000, nameMatch.Indices, ImmutableList.Create<int>());
		}
		else if (CamelHumps.TryMatchCamelHumps(file.Path, query, out var pathMatch))
		{
			int directoryLength = file.Directory.Length;
			result = new ReviewedFileMatch(file, order, pathMatch.Score, pathMatch.Indices
				.Where(index => index > directoryLength)
				.Select(index => index - directoryLength - 1)
				.ToImmutableList(),
				pathMatch.Indices
				.Where(index => index < directoryLength)
				.ToImmutableList());
		}
		return result != null;
	}

	/// <summary>
	/// In flat mode, filtered rows sort by descending score and then by session order, while
	/// unfiltered rows keep session order because every score counts as 0. In tree mode, filtering
	/// ignores the collapsed set, so every match stays visible.
	/// </summary>
	public static ImmutableList<ReviewRowViewModel> BuildReviewRows(this ImmutableList<ReviewedFileMatch> matches, ReviewViewMode viewMode, bool isFiltered, ImmutableHashSet<string> collapsedFolders, ReviewedFile activeFile)
	{
		return viewMode == ReviewViewMode.Flat
			? matches.OrderByDescending(match => isFiltered ? match.Score : 0).ThenBy(match => match.Order).Select<ReviewedFileMatch, ReviewRowViewModel>(match => new FileRowViewModel(match, 0, match.File.Equals(activeFile), false)).ToImmutableList()
			: matches.BuildTreeRows("", 0, isFiltered ? ImmutableHashSet.Create<string>() : collapsedFolders, activeFile).ToImmutableList();
	}

	/// <summary>
	/// Each path becomes a ReviewedFile with zero line counts. Rows are built with nothing
	/// collapsed and no active file, and only file rows are read back, so the paths come out in the
	/// order the popup would list them.
	/// </summary>
	public static ImmutableList<string> OrderAsReviewRows(this System.Collections.Generic.IEnumerable<string> fullPaths, string solutionDirectory, ReviewViewMode viewMode)
	{
		return fullPaths
			.Select((fullPath, order) => new ReviewedFileMatch(new ReviewedFile(fullPath, fullPath.GetForwardSlashPathRelativeTo(solutionDirectory), ReviewedFileStatus.Modified, 0, 0), order, 0, ImmutableList.Create<int>(), ImmutableList.Create<int>()))
			.ToImmutableList()
			.BuildReviewRows(viewMode, false, ImmutableHashSet.Create<string>(), null)
			.OfType<FileRowViewModel>()
			.Select(row => row.File.FullPath)
			.ToImmutableList();
	}

	/// <summary>
	/// At each level, subfolder rows come first, sorted case-insensitively and each followed by its
	/// own contents, then the files directly in this folder sorted by name. A collapsed folder
	/// still yields its row but not its children. The label drops the parent prefix, so for folder
	/// "src" the path "src/app/ui" is shown as "app/ui".
	/// </summary>
	private static System.Collections.Generic.IEnumerable<ReviewRowViewModel> BuildTreeRows(this System.Collections.Generic.IEnumerable<ReviewedFileMatch> matches, string folder, int depth, ImmutableHashSet<string> collapsedFolders, ReviewedFile activeFile)
	{
		var subfolders = matches
			.Where(match => match.File.Directory != folder)
			.GroupBy(match => match.File.Directory.GetChildDirectory(folder))
			.OrderBy(subfolder => subfolder.Key, StringComparer.OrdinalIgnoreCase);
		foreach (var subfolder in subfolders)
		{
			string path = subfolder.MergeSingleChildFolders(subfolder.Key);
			bool isExpanded = !collapsedFolders.Contains(path);
			yield return new FolderRowViewModel(
				path.Substring(folder.Length).TrimStart('/'),
				path,
				depth,
				subfolder.Select(match => match.File).ToImmutableList(),
				isExpanded,
				subfolder.First().File.IsInProjectFolder(path));
			if (isExpanded)
			{
				foreach (var row in subfolder.BuildTreeRows(path, depth + 1, collapsedFolders, activeFile))
				{
					yield return row;
				}
			}
		}
		foreach (var match in matches.Where(match => match.File.Directory == folder).OrderBy(match => match.File.Name, StringComparer.OrdinalIgnoreCase))
		{
			yield return new FileRowViewModel(match, depth, match.File.Equals(activeFile), true);
		}
	}

	/// <summary>
	/// Walks up from the file's full path once per slash that Path has beyond folderPath. For Path
	/// "src/App/Main.cs" and folder "src/App", that is one step, reaching App's directory, where
	/// App.csproj is checked.
	/// </summary>
	private static bool IsInProjectFolder(this ReviewedFile file, string folderPath)
	{
		string directory = file.FullPath;
		for (int i = file.Path.Count(c => c == '/') - folderPath.Count(c => c == '/'); i > 0; i--)
		{
			directory = Directories.GetDirectoryName(directory);
		}
		return Files.FileExists(PathFunctions.AppendPath(directory, PathFunctions.GetLastPathSegment(folderPath) + ".csproj"));
	}

	/// <summary>
	/// Descends while the folder is not a project folder, holds no file directly, and all matches
	/// share one child folder. This way a chain like a/b/c becomes one row, but merging stops at a
	/// project folder.
	/// </summary>
	private static string MergeSingleChildFolders(this System.Collections.Generic.IEnumerable<ReviewedFileMatch> matches, string path)
	{
		while (!matches.First().File.IsInProjectFolder(path)
			&& matches.All(match => match.File.Directory != path)
			&& matches.Select(match => match.File.Directory.GetChildDirectory(path)).Distinct().Count() == 1)
		{
			path = matches.First().File.Directory.GetChildDirectory(path);
		}
		return path;
	}
}

public sealed class ReviewPopupViewModel : ObservableObject
{
	public const int PageSize = 15;
	public const int DefaultFontSize = 12;
	public const int MinimumFontSize = 8;
	public const int MaximumFontSize = 24;
	internal ReviewSession Session => _session;
	public string SearchText
	{
		get => _searchText;
		set
		{
			// A null value is stored as an empty string, so _searchText is never null.
			if (!SetProperty(ref _searchText, value ?? ""))
			{
				return;
			}
			Refresh();
			SelectDefaultRow();
		}
	}
	public int FontSize
	{
		get => _fontSize;
		set
		{
			// Values are clamped to 8 through 24, and RowHeight follows, so the default of 12
			// gives rows 24 high.
			if (!SetProperty(ref _fontSize, Math.Max(MinimumFontSize, Math.Min(MaximumFontSize, value))))
			{
				return;
			}
			RaisePropertyChanged(nameof(SmallFontSize));
			RaisePropertyChanged(nameof(ToolbarFontSize));
			RaisePropertyChanged(nameof(TitleFontSize));
			RaisePropertyChanged(nameof(RowHeight));
		}
	}
	public int SmallFontSize => FontSize - 1;
	public double ToolbarFontSize => FontSize - .5;
	public int TitleFontSize => FontSize + 2;
	public int RowHeight => FontSize + DefaultFontSize;
	public ReviewViewMode ViewMode
	{
		get => _viewMode;
		set
		{
			if (SetProperty(ref _viewMode, value))
			{
				Refresh();
			}
		}
	}
	public bool IsFlatMode
	{
		get => ViewMode == ReviewViewMode.Flat;
		set
		{
			if (value)
			{
				ViewMode = ReviewViewMode.Flat;
			}
		}
	}
	public bool IsTreeMode
	{
		get => ViewMode == ReviewViewMode.Tree;
		set
		{
			if (value)
			{
				ViewMode = ReviewViewMode.Tree;
			}
		}
	}
	public ImmutableList<ReviewRowViewModel> Rows { get; private set; } = ImmutableList.Create<ReviewRowViewModel>();
	public ReviewRowViewModel SelectedRow
	{
		get => _selectedRow;
		set
		{
			// Null assignments are ignored, so a binding cannot clear the selection. Refresh
			// clears it by writing _selectedRow directly.
			if (value != null && SetProperty(ref _selectedRow, value))
			{
				RaisePropertyChanged(nameof(HasSelection));
			}
		}
	}
	/// <summary>
	/// ShownFiles follows match order, not row order, and includes files hidden inside collapsed
	/// folders.
	/// </summary>
	public ImmutableList<ReviewedFile> ShownFiles => _matches.Select(match => match.File).ToImmutableList();
	public bool HasSearchText => _searchText.Length > 0;
	public bool HasRows => !Rows.IsEmpty;
	public bool HasSelection => SelectedRow != null;
	public bool IsReviewComplete => _session.Files.IsEmpty;
	public string AddedText => ShownFiles.Sum(file => file.AddedLineCount).ToAddedLineText();
	public string RemovedText => ShownFiles.Sum(file => file.RemovedLineCount).ToRemovedLineText();
	public bool HasLineCounts => AddedText.Length + RemovedText.Length > 0;
	public string EmptyTitle => _session.Files.IsEmpty ? "All reviewed" : "No matching files";
	public string EmptyText => _session.Files.IsEmpty ? "New changes will appear here." : "No files match “" + SearchText + "”";
	public string KeepAllText => IsFiltered ? "Keep Shown" : "Keep All";
	public string UndoAllText => IsFiltered ? "Undo Shown" : "Undo All";
	/// <summary>
	/// For example "3 of 10" when filtered, and "1 file" or "4 files" otherwise.
	/// </summary>
	public string FileCountText => IsFiltered ? $"{_matches.Count} of {_session.Files.Count}" : $"{_session.Files.Count} file{(_session.Files.Count == 1 ? "" : "s")}";
	public event Action ReturnToEditorRequested;
	public RelayCommand KeepCommand { get; }
	public RelayCommand UndoCommand { get; }
	public RelayCommand KeepSelectedCommand { get; }
	public RelayCommand UndoSelectedCommand { get; }
	public RelayCommand ActivateCommand { get; }
	public RelayCommand ClearSearchCommand { get; }
	/// <summary>
	/// Whitespace is stripped, so a search made only of spaces does not filter. HasSearchText is
	/// still true, though, which disables the tree arrows and lets Escape clear the search.
	/// </summary>
	private string Query => _searchText.RemoveWhiteSpace();
	private bool IsFiltered => Query.Length > 0;
	private bool AreTreeArrowsEnabled => ViewMode == ReviewViewMode.Tree && !HasSearchText;

	public ReviewPopupViewModel(ReviewSession session, ReviewViewMode viewMode)
	{
		_session = session;
		_viewMode = viewMode;
		KeepCommand = new RelayCommand(row => Resolve(row as ReviewRowViewModel, true));
		UndoCommand = new RelayCommand(row => Resolve(row as ReviewRowViewModel, false));
		KeepSelectedCommand = new RelayCommand(_ => ResolveSelected(true));
		UndoSelectedCommand = new RelayCommand(_ => ResolveSelected(false));
		ActivateCommand = new RelayCommand(row => Activate(row as ReviewRowViewModel));
		ClearSearchCommand = new RelayCommand(_ => SearchText = "");
		session.Changed += HandleSessionChanged;
		session.ActiveFileActivated += SelectActiveFile;
		Refresh();
		SelectDefaultRow();
	}

	public bool MoveSelection(int delta)
	{
		if (HasRows)
		{
			// Clamped at both ends. If the selection is not among Rows, IndexOf gives -1, so a
			// delta of 1 lands on the first row.
			SelectedRow = Rows[Math.Max(0, Math.Min(Rows.Count - 1, Rows.IndexOf(SelectedRow) + delta))];
		}
		return true;
	}

	public bool SelectNextFile() { SelectAdjacentFile(false); return true; }

	public bool GoToFileLocation(bool previous)
	{
		if (!SelectAdjacentFile(previous))
		{
			return false;
		}
		ActivateSelected();
		return true;
	}

	private bool SelectAdjacentFile(bool previous)
	{
		// Rows are built with nothing collapsed, so files inside collapsed folders can be reached.
		// When no file follows the selection, the search wraps around to the first file. Every
		// collapsed folder holding the target is then expanded so its row exists.
		var rows = ReviewPopupFunctions.BuildReviewRows(_matches, ViewMode, IsFiltered, ImmutableHashSet.Create<string>(), _session.ActiveFile);
		if (previous)
		{
			rows = rows.Reverse().ToImmutableList();
		}
		int index = rows.FindIndex(row => row.Key == SelectedRow?.Key);
		var next = rows.Skip(index + 1).OfType<FileRowViewModel>().FirstOrDefault() ?? rows.OfType<FileRowViewModel>().FirstOrDefault();
		if (next == null)
		{
			return false;
		}
		_collapsedFolders = _collapsedFolders.Where(path => !next.File.IsInside(path)).ToImmutableHashSet();
		Refresh();
		SelectedRow = Rows.FirstOrDefault(row => row.Key == next.Key);
		return true;
	}

	public bool ExpandSelectedFolder()
	{
		if (!AreTreeArrowsEnabled)
		{
			return false;
		}
		if (SelectedRow is FolderRowViewModel folder && !folder.IsExpanded)
		{
			ToggleFolder(folder);
		}
		else if (SelectedRow is FolderRowViewModel)
		{
			MoveSelection(1);
		}
		return true;
	}

	public bool CollapseSelectedFolder()
	{
		if (!AreTreeArrowsEnabled)
		{
			return false;
		}
		if (SelectedRow is FolderRowViewModel folder && folder.IsExpanded)
		{
			ToggleFolder(folder);
		}
		else
		{
			// Selects the nearest earlier folder one level up, which is the parent. At depth 0
			// there is none, and the null assignment is ignored, so the selection stays put.
			SelectedRow = Rows.Take(Rows.IndexOf(SelectedRow)).LastOrDefault(row => row is FolderRowViewModel && row.Depth == SelectedRow.Depth - 1);
		}
		return true;
	}

	public bool ActivateSelected() { Activate(SelectedRow); return true; }

	public bool Escape()
	{
		if (HasSearchText)
		{
			SearchText = "";
		}
		else
		{
			ReturnToEditorRequested?.Invoke();
		}
		return true;
	}

	public void Detach()
	{
		_session.Changed -= HandleSessionChanged;
		_session.ActiveFileActivated -= SelectActiveFile;
	}

	private void Activate(ReviewRowViewModel row)
	{
		if (row == null)
		{
			return;
		}
		SelectedRow = row;
		if (row is FolderRowViewModel folder)
		{
			ToggleFolder(folder);
		}
		else
		{
			_session.Open(((FileRowViewModel)row).File);
			ReturnToEditorRequested?.Invoke();
		}
	}

	private void ToggleFolder(FolderRowViewModel folder)
	{
		// While filtering, BuildReviewRows ignores the collapsed set, so toggling would have no
		// visible effect.
		if (IsFiltered)
		{
			return;
		}
		_collapsedFolders = folder.IsExpanded ? _collapsedFolders.Add(folder.Path) : _collapsedFolders.Remove(folder.Path);
		Refresh();
	}

	private void ResolveSelected(bool keep)
	{
		if (SelectedRow != null)
		{
			Resolve(SelectedRow, keep);
		}
	}

	private void Resolve(ReviewRowViewModel row, bool keep)
	{
		// A null row means every shown file, as with Keep All and Undo All. Otherwise the row is
		// looked up again by key in the current Rows, and a row that is no longer present resolves
		// nothing.
		var files = row == null ? ShownFiles : Rows.FirstOrDefault(current => current.Key == row.Key)?.Files ?? ImmutableList.Create<ReviewedFile>();
		if (files.IsEmpty)
		{
			return;
		}
		if (row == null)
		{
			// Cleared without notification, so the next Refresh rebuilds without a filter.
			_searchText = "";
		}
		if (keep)
		{
			_session.Keep(files);
		}
		else
		{
			_session.Undo(files);
		}
	}

	private void SelectActiveFile()
	{
		var active = _session.ActiveFile;
		// An active file hidden by the current search is not selected.
		if (active == null || !_matches.Any(match => match.File.FullPath.PathEquals(active.FullPath)))
		{
			return;
		}
		if (ViewMode == ReviewViewMode.Tree && !IsFiltered && _collapsedFolders.Any(active.IsInside))
		{
			_collapsedFolders = _collapsedFolders.Where(path => !active.IsInside(path)).ToImmutableHashSet();
			Refresh();
		}
		SelectedRow = Rows.OfType<FileRowViewModel>().FirstOrDefault(row => row.File.FullPath.PathEquals(active.FullPath));
	}

	private void HandleSessionChanged()
	{
		// Because the setter ignores null, a selection is lost only when Refresh finds no row at
		// all. The default row is picked only in that case.
		bool hadSelection = HasSelection;
		if (_session.Files.IsEmpty)
		{
			_searchText = "";
		}
		Refresh();
		if (!hadSelection)
		{
			SelectDefaultRow();
		}
	}

	private void Refresh()
	{
		var oldRows = Rows;
		// The old position is clamped to 0 so that a missing selection still gives a usable index.
		int oldIndex = Math.Max(0, Rows.IndexOf(SelectedRow));
		_matches = _session.Files.MatchReviewedFiles(Query);
		Rows = _matches.BuildReviewRows(ViewMode, IsFiltered, _collapsedFolders, _session.ActiveFile);
		// The selection stays on the same key if that row still exists. Otherwise it moves to the
		// first later old row that survives, skipping expanded folders so it lands on a file or
		// collapsed folder. Failing that, it takes the same position, clamped to the new length.
		// With no rows, ElementAtOrDefault(-1) yields null.
		_selectedRow = Rows.FirstOrDefault(row => row.Key == _selectedRow?.Key)
			?? oldRows.Skip(oldIndex + 1).Where(row => !(row is FolderRowViewModel folder) || !folder.IsExpanded).Select(previousRow => Rows.FirstOrDefault(row => row.Key == previousRow.Key)).FirstOrDefault(row => row != null)
			?? Rows.ElementAtOrDefault(Math.Min(oldIndex, Rows.Count - 1));
		// A null property name signals that every property may have changed. SelectedRow is named
		// separately because _selectedRow was written without going through its setter.
		RaisePropertyChanged(null);
		RaisePropertyChanged(nameof(SelectedRow));
	}

	private void SelectDefaultRow()
	{
		// When filtering, the highest-scoring file is chosen. Otherwise the active file is chosen,
		// falling back to the first file and then to the first row of any kind.
		var row = IsFiltered
			? Rows.OfType<FileRowViewModel>().OrderByDescending(row => row.Match.Score).FirstOrDefault()
			: Rows.OfType<FileRowViewModel>().FirstOrDefault(row => row.IsActive);
		SelectedRow = row ?? Rows.OfType<FileRowViewModel>().FirstOrDefault() ?? Rows.FirstOrDefault();
	}

	private readonly ReviewSession _session;
	private ReviewViewMode _viewMode;
	private ReviewRowViewModel _selectedRow;
	private ImmutableList<ReviewedFileMatch> _matches = ImmutableList.Create<ReviewedFileMatch>();
	/// <summary>
	/// Holds full relative folder paths, and survives filtering and mode changes.
	/// </summary>
	private ImmutableHashSet<string> _collapsedFolders = ImmutableHashSet.Create<string>();
	private string _searchText = "";
	private int _fontSize = DefaultFontSize;
}
