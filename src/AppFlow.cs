/*
 * Defines a fixed catalog of memory categories, each with a toggleable, observable Enabled flag,
 * and a session that tracks whether keyboard or native focus has moved away from where a writing
 * interaction began. The session keeps its target, the foreground window handle and the input time
 * it started. Focus events are screened against that start time, then against the current route,
 * then against the target. A null target is replaced by the first non-null target whose foreground
 * handle agrees.
 */
using System.ComponentModel;
namespace Galdeto.IntelliSense.Host;
internal sealed class MemoryTypeChoice : INotifyPropertyChanged{public MemoryTypeChoice(string id,string name,string description){Id=id;Name=name;Description=description;enabled=true;}public string Id{get;}public string Name{get;}public string Description{get;}
/// <summary>
/// PropertyChanged fires only on a real change, and the constructor writes the field directly, so
/// construction raises no event.
/// </summary>
private bool enabled;public bool Enabled{get=>enabled;set{if(enabled==value)return;enabled=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Enabled)));}}
public event PropertyChangedEventHandler? PropertyChanged;
/// <summary>
/// Each call builds eleven new, enabled instances, so toggling one array never affects another.
/// </summary>
internal static MemoryTypeChoice[] All()=>new[]{
    new MemoryTypeChoice("NAMES","Names","People and organizations"),
    new MemoryTypeChoice("ADDRESSES","Addresses","Street, apartment, city and postal code"),
    new MemoryTypeChoice("EMAILS","Email addresses","Personal and work email"),
    new MemoryTypeChoice("PHONES","Phone numbers","Local and international numbers"),
    new MemoryTypeChoice("LINKS","Links","Web addresses"),
    new MemoryTypeChoice("IDS","IDs and codes","Reference numbers, usernames and issue IDs"),
    new MemoryTypeChoice("DATES","Dates and times","Calendar dates and times of day"),
    new MemoryTypeChoice("AMOUNTS","Amounts","Prices, quantities and measurements"),
    new MemoryTypeChoice("FILES","Files and folders","File names and paths"),
    new MemoryTypeChoice("TECHNICAL","Commands and code references","Commands, options, versions and code references"),
    new MemoryTypeChoice("TEXT","Other words and phrases","Titles, terms and short phrases")};
}
internal sealed class WritingInteractionSession{
    internal string Id{get;}=Guid.NewGuid().ToString("N");
    internal KeyboardEpochTarget Target{get;private set;}
    internal long ForegroundHwnd{get;}
    private NativeObjectFocusEventStamp? focus;
    private readonly uint startedAtInputTime;
    /// <summary>
    /// With a null target the handle comes from fallbackForegroundHwnd (default 0). A baseline that
    /// does not match the target is dropped, so the first matching ObserveFocus records without
    /// reporting a change.
    /// </summary>
    internal WritingInteractionSession(KeyboardEpochTarget target,NativeObjectFocusEventStamp? baseline,uint startedAtInputTime,long fallbackForegroundHwnd=0){Target=target;ForegroundHwnd=target?.ForegroundHwnd??fallbackForegroundHwnd;this.startedAtInputTime=startedAtInputTime;if(baseline is not null&&MatchesEvent(target,baseline))focus=baseline;}
    /// <summary>
    /// Any difference in these four fields counts as a new route.
    /// </summary>
    internal static bool SameRoute(KeyboardEpochTarget a,KeyboardEpochTarget b)=>a.ForegroundHwnd==b.ForegroundHwnd&&a.NativeFocusHwnd==b.NativeFocusHwnd&&a.ProcessId==b.ProcessId&&a.InputThreadId==b.InputThreadId;
    /// <summary>
    /// A null current is never a change. When ForegroundHwnd is 0, any current is adopted silently.
    /// </summary>
    internal bool TargetChanged(KeyboardEpochTarget? current){if(current is null)return false;if(Target is null){if(ForegroundHwnd!=0&&current.ForegroundHwnd!=ForegroundHwnd)return true;Target=current;return false;}return !SameRoute(Target,current);}
    /// <summary>
    /// Both handles must be nonzero, the event window must really be foreground, and the event must
    /// pass the start-time check.
    /// </summary>
    internal bool ForegroundChanged(long eventHwnd,long actualForegroundHwnd,uint eventTime)=>ForegroundHwnd!=0&&eventHwnd!=0&&eventHwnd==actualForegroundHwnd&&eventHwnd!=ForegroundHwnd&&UniversalWritingCoordinator.NativeObjectFocusAtOrAfterEpoch(eventTime,startedAtInputTime);
    /// <summary>
    /// A re-announcement of the stored object still updates focus but returns false.
    /// </summary>
    internal bool ObserveFocus(KeyboardEpochTarget current,NativeObjectFocusEventStamp next){if(!UniversalWritingCoordinator.NativeObjectFocusAtOrAfterEpoch(next.EventTime,startedAtInputTime))return false;if(TargetChanged(current))return true;if(!MatchesEvent(Target,next))return false;var changed=focus is not null&&!UniversalWritingCoordinator.NativeObjectFocusReannouncesSameObject(focus,next);focus=next;return changed;}
    private static bool MatchesEvent(KeyboardEpochTarget target,NativeObjectFocusEventStamp stamp)=>UniversalWritingCoordinator.NativeObjectFocusMatchesCurrentTarget(target,stamp.Hwnd,stamp.RootHwnd,stamp.ProcessId);
}
