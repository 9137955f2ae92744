/*
 * Lists six failure kinds, from unavailable storage to failed saves and loads.
 */
namespace WindowsCompanion.Core;

public enum ReadingError
{ StorageUnavailable, InvalidArticle, Busy, NewerDataVersion, SaveFailed, LoadFailed }
