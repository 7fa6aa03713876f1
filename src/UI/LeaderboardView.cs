namespace Celeste.Mod.ClimbTrials.UI;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using global::Celeste;
using MonoMod.Utils;
using Monocle;
using Microsoft.Xna.Framework;
using ClimbTrials.Content;
using ClimbTrials.Online;
using ClimbTrials.Replays;
using ClimbTrials.Runs;

// The card board: a column of ranked cards that outgrows one screen, pages
// turning in place, boards switching sideways. `Keys` decides when a key counts.
public class LeaderboardView : Entity {
        // The board sits above the page and the pause menu, so it cannot lean
        // on the pause menu for focus or the stack under it; keys do.
        public bool Focused { get; set; } = true;
        private const float MessageScale = 0.8f;   // "the rankings are unavailable"

        // Space between the toggle prompt and the clear prompt.
        private const float PromptGap = 48f;

        private const float BlockedPromptAlpha = 0.4f;

        // Three is past the fail/succeed alternation a retried connection can produce.
        private const int FailedFetchesBeforeNotice = 3;
        private const float FailedFetchDim = 0.5f;

        private const int PrefetchPages = 3;

        // Marks a fetch or rebuild that keeps whatever slot is currently selected.
        private const int KeepSelection = int.MinValue;

        private readonly IReadOnlyList<BoardSubject> siblings;
        // Reports how far the covered board is open, so the backdrop cross-fades in
        // step with the slide rather than switching on at the top of it.
        private readonly Action<float> slid;
        private readonly Action<BoardSubject> closed;
        // Runs after the subject has been replaced, so a listener never sees a stale one.
        public Action<BoardSubject> OnSubjectChanged;

        private bool Switchable => siblings.Count > 1;
        private readonly Action<Trial, Replay, bool> ghost;
        private readonly BoardOptions options;
        private readonly Bookmark? resume;

        private Shown current, outgoing;
        private readonly TransientText notice = new();
        // Rows whose comparison replay is still downloading.
        private readonly HashSet<string> pendingAdds = [];
        private GhostMenu ghostMenu;
        private Backdrop backdrop;
        private bool downloading;
        private float dim = 1f;
        private readonly float coveredFrom;
        private float backdropFrom;
        private float opened;
        private float coveredBeneath;
        private float rise;
        private bool Comparing => options.Comparing || (options.Plans && GhostComparisons.Planning);
        private MenuKeys Keys => options.Keys;
        private static bool RetryAllowed => !ClimbTrialsModule.Settings.OfflineMode;
        /// <summary>
        /// Only a Ready board counts. After repeated failed refreshes its rows are still on screen,
        /// so they are dimmed and warned about; a board with nothing to show reports unavailable
        /// instead.
        /// </summary>
        private bool BoardFetchesFailing => current.State == BoardState.Ready
            && Standings.FailedBoardFetchesInARow >= FailedFetchesBeforeNotice;
        private bool ended;
        private bool Gone => ended || Scene == null;

        private int subjectIndex;
        // Each fetch abandons the last and says so back; so do Discard and Close, which
        // would otherwise knock a Ready reply out of its iterator and wedge the next page.
        private int requestSequence;
        // Refreshes keep whatever the player is looking at; switches change subject,
        // and a page turn can find the ranking slid under it.
        private int selectAfter;
        // A turn for which the chunk is already in hand carries its own motion; one that
        // has to fetch goes through Fetch, which resets the sign and leaves it bare.
        private int pageDirection;
        // Loading shows, and repeated turns fetch every page; the wait counter only
        // stops the oldest reply from hiding a newer spinner.
        private int loadingDirection;
        private int waits;
        private int page = 1;
        private bool sliding;

        public LeaderboardView(BoardSubject subject, Action<float> slid, Action<BoardSubject> closed,
            Action<Trial, Replay, bool> ghost = null, Bookmark? resume = null, BoardOptions options = null,
            float coveredFrom = 0, float backdropFrom = 0) {
            this.coveredFrom = coveredFrom;
            this.backdropFrom = backdropFrom;
            this.slid = slid;
            this.closed = closed;
            this.ghost = ghost;
            this.resume = resume;
            this.options = options ?? BoardOptions.Overworld;
            this.siblings = subject.Siblings;
            // An unknown subject falls back to the first sibling.
            this.subjectIndex = IndexOf(subject);
            this.current = new Shown(subject);
            page = resume.HasValue ? resume.Value.Page : 1;
            Tag = (int)Tags.HUD | (int)Tags.PauseUpdate;
            // Depths sit around DepthBase: the backdrop at +1, board menus at DepthBase, this view
            // at -1 and the ghost card at -2.
            Depth = this.options.DepthBase - 1;
        }

        // Where the board stands now, for reopening it somewhere fresh.
        public Bookmark CurrentBookmark => new(current.Subject.Id, page, current.Menu?.Slot ?? -1);

        private int IndexOf(BoardSubject subject) {
            for (int i = 0; i < siblings.Count; i++) {
                if (siblings[i].Id == subject.Id) return i;
            }
            return 0;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            if (options.BackdropAlpha > 0) {
                backdrop = new Backdrop(this);
                scene.Add(backdrop);
            }
            // A partly covered start shows no rows yet, keeps the cover at coveredFrom, and puts
            // the board 40 units lower until it rises.
            if (coveredFrom > 0) SetOpened(0, coveredFrom, Motion.OpenRise);
            // Fetch runs before the header is built, so the board is already Loading when its
            // first menu appears. A resume restores its saved slot; otherwise slot 0 is chosen.
            Fetch(resume?.Selection ?? 0);
            ShowHeaderWhileLoading(current);
            // A resumed board appears fully open at once, with no slide.
            if (!resume.HasValue) Add(new Coroutine(Open()));
            else SetOpened(1, 1, 0);
        }

        private IEnumerator Open() {
            sliding = true;
            Transition cover;
            float elapsed;
            if (options.InsideLevel) {
                cover = Motion.LevelBoardOpen;
                // Inside a level the cover follows its leave curve from the start and ignores
                // coveredFrom.
                for (elapsed = 0; elapsed < cover.Duration; elapsed += Engine.RawDeltaTime) {
                    SetCover(cover, elapsed, cover.Leaving(elapsed));
                    yield return null;
                }
            } else {
                cover = Motion.BoardCover;
                // From a partly covered screen, the open starts where the cover already is.
                float over = cover.InStart * coveredFrom;
                for (elapsed = over; elapsed < cover.Duration; elapsed += Engine.RawDeltaTime) {
                    // Math.Max keeps the covered amount from dipping below where it started.
                    SetCover(cover, elapsed, Math.Max(coveredFrom, cover.Leaving(elapsed)));
                    yield return null;
                }
            }
            SetOpened(1, 1, 0);
            // Once fully open, the backdrop drops its starting alpha and follows coveredBeneath
            // alone.
            backdropFrom = 0;
            sliding = false;
        }

        // Back to the world it opened over, so the solid backdrop never pops out.
        private IEnumerator FadeOut() {
            sliding = true;
            Transition cover = Motion.BoardCover;
            for (float elapsed = 0; elapsed < cover.Duration; elapsed += Engine.RawDeltaTime) {
                // Time runs backwards, so the close replays the open curves in reverse.
                float remaining = cover.Duration - elapsed;
                SetCover(cover, remaining, cover.Leaving(remaining));
                yield return null;
            }
            SetOpened(0, 0, 0);
            Discard();   // not Close: the fade is the close, not the next one
            closed(current.Subject);
        }

        private void SetCover(Transition cover, float elapsed, float beneath) {
            SetOpened(cover.Arriving(elapsed), beneath, Motion.Rise(cover.ArrivingMove(elapsed)));
        }

        private void SetOpened(float rows, float under, float lift) {
            opened = rows;
            coveredBeneath = under;
            rise = lift;
            Place();
            // Every change is reported through slid straight away, so whatever sits under the
            // board tracks it frame by frame.
            slid(coveredBeneath);
        }

        // Both boards are placed every frame because page motion mutates the arriving
        // menu while a switch is mutating both; either half alone desynchronizes them.
        private void Place() {
            PlaceMenu(current);
            if (outgoing != null) PlaceMenu(outgoing);
        }

        private void PlaceMenu(Shown shown) {
            float topLift = shown.Menu?.TopLift ?? 0;
            // 82 is the column's top. A menu's TopLift raises it, and rise lowers the whole board
            // while it opens.
            Vector2 at = new(shown.X, BoardLayout.MenuTop - topLift + rise);
            // Three factors multiply. A board at half switch alpha, under a ghost card dimming to
            // 0.5, fully open, shows at 0.25.
            float alpha = shown.Alpha * dim * opened;
            if (shown.Menu != null) {
                shown.Menu.Position = at;
                shown.Menu.Alpha = alpha;
                // Only the current board takes keys, and only when it is settled and no ghost card
                // is open.
                shown.Menu.SetFocus(Focused && !sliding && ghostMenu == null && shown == current);
                // On the shown board, or it is the ranking's own spinner.
                shown.Menu.LoadingDirection = shown == current ? loadingDirection : 0;
                bool flaky = shown == current && BoardFetchesFailing;
                shown.Menu.RowsAlpha = flaky ? FailedFetchDim : 1;
            }
            foreach (BoardMenu leaving in shown.Leaving) {
                leaving.Position = at;
                leaving.Alpha = alpha;
            }
        }

        private void ShowMenu(Shown shown, int select, int turned = 0) {
            // KeepSelection carries over the old menu's slot, or -1 when there was no menu yet.
            int slot = select == KeepSelection ? shown.Menu?.Slot ?? -1 : select;
            BoardPage page = shown.Chunk == null ? null : BoardPage.From(shown.Chunk, this.page);
            BoardMenu finished = shown.Menu;
            shown.Menu = new BoardMenu(shown.Subject, page, Switchable, Keys) {
                OnPage = TurnPage,
                OnSwitch = Switch,
                OnEntry = OpenGhostMenu,
                Depth = options.DepthBase,
            };
            shown.Menu.SelectSlot(slot);
            Scene.Add(shown.Menu);
            finished?.StopInput();
            // A turn that actually turned leaves its own board behind to leave, whose
            // entries are still there to be seen turning; a reply that rebuilt the same
            // page has nothing to turn.
            if (turned != 0 && finished?.HasEntries == true) {
                shown.Leaving.Add(finished);
                shown.Menu.MenuLosingHeader = finished;
                // The new rows start 40 units out on the side they come from, and invisible;
                // PageRoutine brings them in.
                shown.Menu.EntryOffsetX = turned * Motion.PageDistance;
                shown.Menu.EntryAlpha = 0;
                // Each turn takes a new number, so only the newest routine animates the arriving
                // rows.
                Add(new Coroutine(PageRoutine(shown, finished, turned, ++shown.Turns)));
            } else {
                shown.Menu.MenuToDiscard = finished;
                if (finished != null) {
                    shown.Menu.EntryOffsetX = finished.EntryOffsetX;   // an ambient leave keeps its lift
                    shown.Menu.EntryAlpha = finished.EntryAlpha;
                }
            }
            Place();
        }

        // Whichever page replied last wins its shown.Turns value, so a rapid second
        // turn cannot hide the rows the player is actually looking at.
        private IEnumerator PageRoutine(Shown shown, BoardMenu leaving, int direction, int turn) {
            while (shown.Menu.Scene == null) yield return null;
            Transition pageTurn = Motion.PageTurn;
            float startOffset = leaving.EntryOffsetX, startAlpha = leaving.EntryAlpha;
            // Leaving rows slide the opposite way to the arriving ones. A turn with direction 1
            // sends them toward -40 while the new rows come in from +40.
            float leaveTo = -direction * Motion.PageDistance;
            for (float elapsed = 0; elapsed < pageTurn.Duration; elapsed += Engine.RawDeltaTime) {
                leaving.EntryOffsetX = MathHelper.Lerp(startOffset, leaveTo, pageTurn.LeavingMove(elapsed));
                bool after = elapsed >= pageTurn.OutSeconds;
                float above = Motion.PageAlphaAboveFloor(1f - pageTurn.Leaving(elapsed));
                // Past OutSeconds the leaving rows are fully hidden, whatever the fade curve says.
                leaving.EntryAlpha = after ? 0 : startAlpha * above;
                if (turn == shown.Turns) {
                    float shifted = pageTurn.ArrivingMove(elapsed);
                    shown.Menu.EntryOffsetX = direction * Motion.PageDistance * (1 - shifted);
                    bool begun = elapsed >= pageTurn.InStart;
                    float arrived = Motion.PageAlphaAboveFloor(pageTurn.Arriving(elapsed));
                    shown.Menu.EntryAlpha = begun ? arrived : 0;
                }
                yield return null;
            }
            // The leaving menu is always cleaned up, even by a superseded routine; only the newest
            // routine settles the arriving rows.
            leaving.Discard();
            shown.Leaving.Remove(leaving);
            if (turn != shown.Turns) yield break;
            shown.Menu.EntryOffsetX = 0;
            shown.Menu.EntryAlpha = 1;
        }

        // The title arrives with the column while the ranking loads, instead of both
        // waiting on each other.
        private void ShowHeaderWhileLoading(Shown shown) {
            if (shown.Menu == null) ShowMenu(shown, -1);
        }

        private void Fetch(int select) {
            Shown target = current;
            int sequence = ++requestSequence;
            // A refetch is not a turn, and carries a direction only when TurnPage decided to.
            selectAfter = select;
            SetLoadingDirection(0);
            target.State = BoardState.Loading;
            target.Subject.Fetch(BoardPage.ChunkOf(page), result => {
                // A reply is dropped if a newer fetch, Discard or Close has moved the sequence on,
                // or if the view has left its scene.
                if (sequence != requestSequence || Gone) return;
                Receive(target, result);
            });
        }

        private void Receive(Shown target, ServerResult<Board> result) {
            if (!result.Ok) {
                // The event behind this board no longer exists on the server.
                bool gone = result.Error == ServerError.NotFound && target.Subject.Event != null;
                if (gone) Standings.MarkHubStale();
                else Standings.CountFailedBoardFetch();
                pageDirection = 0;   // the fetch is over either way
                // A fresh page has nothing worth keeping, so it says "unavailable"; one that was
                // already open just stops refreshing.
                if (!gone && target.Chunk != null && BoardPage.Covers(target.Chunk, page)) {
                    target.State = BoardState.Ready;
                } else {
                    target.State = gone ? BoardState.EventGone : BoardState.Offline;
                    target.Chunk = null; // stop prefetching chunks the server can no longer answer
                    // Rebuilt with no selection and, with Chunk now null, no page, so only the
                    // state message is drawn under the header.
                    ShowMenu(target, -1);
                }
                return;
            }
            target.Chunk = result.Value;
            target.State = BoardState.Ready;
            int pages = BoardPage.PageCount(result.Value.Total);
            if (page > pages) {
                // A switch or a result edit can leave the remembered page past the end,
                // which would otherwise show the last page under the wrong number.
                page = pages;
                // The clamped page lies outside the chunk in hand, so it is fetched again,
                // carrying the same pending selection.
                if (!BoardPage.Covers(result.Value, page)) { Fetch(selectAfter); return; }
            }
            ShowMenu(target, selectAfter, pageDirection);
            // Only the first reply after a fetch applies its selection; later refreshes keep
            // whatever slot the player has since moved to.
            selectAfter = KeepSelection;
            pageDirection = 0;
            PrefetchNearbyChunks();   // turning or going back then finds the chunk already cached
        }

        // Warms the chunks a few pages either side, without showing the network icon.
        private void PrefetchNearbyChunks() {
            Board chunk = current.Chunk;
            if (chunk == null) return;
            int shownChunk = BoardPage.ChunkOf(page);
            int nextChunk = BoardPage.ChunkOf(page + PrefetchPages);
            // Clamped at page 1, so a view near the top never asks for a chunk before the first
            // page's.
            int previousChunk = BoardPage.ChunkOf(Math.Max(1, page - PrefetchPages));
            BoardSubject subject = current.Subject;
            ServerClient.RunWithoutIcon(() => {
                // Forward prefetch needs a known total and stops at the end. With a total of 300,
                // nextChunk 2 (2 * 150 = 300) is skipped, while nextChunk 1 (150) is fetched.
                if (nextChunk != shownChunk && chunk.Total is int total && nextChunk * 150 < total) {
                    // The reply is thrown away; the call only warms the subject's cache for a
                    // later turn.
                    subject.Fetch(nextChunk, _ => { });
                }
                if (previousChunk != shownChunk) subject.Fetch(previousChunk, _ => { });
            });
        }

        private void TurnPage(int direction) {
            // A turn is refused while a chunk wait is showing its spinner, so one press cannot
            // start a second wait behind the first.
            if (current.Menu?.HasPage(direction) != true || loadingDirection != 0) return;
            int target = page + direction;
            int chunk = BoardPage.ChunkOf(target);
            bool have = current.Chunk != null && BoardPage.Covers(current.Chunk, target);
            // When the target chunk is neither in hand nor cached, the page stays where it is.
            // This press only starts the download and shows the spinner, and the player has to
            // turn again once it lands.
            if (!have && !current.Subject.IsChunkCached(chunk)) { WaitForChunk(chunk, direction); return; }
            page = target;
            PlayPageSound(direction);
            // The chunk is cached but is not the one in hand. The page number advances now, and
            // the turn's direction rides through the fetch in pageDirection so Receive can animate
            // it.
            if (!have) { pageDirection = TurnDirectionFor(direction); Fetch(KeepSelection); return; }
            ShowMenu(current, KeepSelection, TurnDirectionFor(direction));
            PrefetchNearbyChunks();
        }

        private void WaitForChunk(int chunk, int direction) {
            SetLoadingDirection(direction);
            // Only a reply to the latest loading change may clear the spinner. Every change bumps
            // waits, so an older reply finds its captured value stale and does nothing.
            int wait = waits;
            current.Subject.Fetch(chunk, _ => { if (wait == waits) SetLoadingDirection(0); });
        }

        private void SetLoadingDirection(int direction) {
            // The network icon is held once when loading starts and released once when it stops.
            // Going straight from one direction to the other keeps that single hold. Discard and
            // SceneEnd pass zero so a hold never outlives the view.
            if (loadingDirection == 0 && direction != 0) ServerClient.HoldIcon();
            else if (loadingDirection != 0 && direction == 0) ServerClient.ReleaseIcon();
            if (direction != loadingDirection) waits++;
            loadingDirection = direction;
        }

        /// <summary>
        /// While the side key auto-repeats, a turn carries no direction, so held scrolling rebuilds
        /// pages without the slide.
        /// </summary>
        private int TurnDirectionFor(int direction) => Keys.SideRepeating ? 0 : direction;
        private static void PlayPageSound(int direction) => Audio.Play(direction > 0
            ? SFX.ui_main_rollover_down : SFX.ui_main_rollover_up);

        private void Switch(int direction) {
            // One switch at a time: outgoing is only cleared when the slide finishes.
            if (outgoing != null || !Switchable) return;
            int count = siblings.Count;
            // Adding count before the modulo keeps the index non-negative. With three boards,
            // index 0 and direction -1 give (0 - 1 + 3) % 3 = 2.
            subjectIndex = (subjectIndex + direction + count) % count;
            Audio.Play(direction > 0 ? SFX.ui_main_button_toggle_on : SFX.ui_main_button_toggle_off);
            outgoing = current;
            current = new Shown(siblings[subjectIndex]) { Alpha = 0 };
            OnSubjectChanged?.Invoke(current.Subject);
            // The page resets before Fetch, which asks for the chunk of the current page.
            page = 1;
            Fetch(-1);
            ShowHeaderWhileLoading(current);
            Add(new Coroutine(SwitchRoutine(direction)));
        }

        private IEnumerator SwitchRoutine(int direction) {
            yield return Motion.Slide(Motion.ScreenSlide, direction, Motion.SlideDistance, (outX, outAlpha, inX, inAlpha) => {
                outgoing.X = 960 + outX;
                outgoing.Alpha = outAlpha;
                current.X = 960 + inX;
                current.Alpha = inAlpha;
                Place();
            });
            outgoing.Menu?.Discard();
            DiscardLeaving(outgoing);
            outgoing = null;
            current.X = 960;
            current.Alpha = 1;
            Place();
        }

        private static void DiscardLeaving(Shown shown) {
            foreach (BoardMenu leaving in shown.Leaving) leaving.Discard();
            shown.Leaving.Clear();
        }

        public override void SceneEnd(Scene scene) {
            base.SceneEnd(scene);
            ended = true;
            SetLoadingDirection(0);
        }

        public void Discard() {
            ended = true;
            requestSequence++;
            SetLoadingDirection(0);   // before the menus and the scene go
            ghostMenu?.Discard();
            ghostMenu = null;
            current.Menu?.Discard();
            DiscardLeaving(current);
            outgoing?.Menu?.Discard();
            if (outgoing != null) DiscardLeaving(outgoing);
            backdrop?.RemoveSelf();
            RemoveSelf();
        }

        private void Close() {
            Audio.Play(SFX.ui_main_button_back);
            requestSequence++;   // a reply still loading must not resurrect the view
            if (!options.InsideLevel) Add(new Coroutine(FadeOut()));
            else {
                slid(0);
                Discard();
                closed(current.Subject);
            }
        }

        public override void Update() {
            base.Update();
            notice.Update(Engine.RawDeltaTime);
            dim = ghostMenu?.DimUnder ?? 1;   // the board is what the card is comparing against
            Place();
            // Placement runs before the focus check, so an unfocused or sliding board still
            // follows its motion.
            if (!Focused || sliding || ghostMenu != null) return;
            // One key is handled per frame, in order of priority: close, then retry on an offline
            // board, then the comparison keys.
            if (Keys.Close) Close();
            else if (current.State == BoardState.Offline && RetryAllowed && Keys.Confirm) {
                Audio.Play(SFX.ui_main_button_select);
                Fetch(0);
            // Over a row the key toggles that entry's comparison; the other key undoes them all.
            } else if (Comparing && Keys.ToggleComparison) ToggleHovered();
            else if (Comparing && Keys.ClearComparisons && GhostComparisons.All.Count > 0) {
                GhostComparisons.Clear();
                Audio.Play(SFX.ui_main_button_toggle_off);
            }
        }

        public override void Render() {
            DrawUnderMenu(current);
            if (outgoing != null) DrawUnderMenu(outgoing);
            if (sliding) return;
            // A notice takes the line before the staleness warning does.
            notice.Render(new Vector2(current.X, ScreenLayout.NoticeY), ScreenLayout.NoticeScale, 1);
            if (BoardFetchesFailing && !notice.Showing) TextOutline.Draw(
                Dialog.Clean("climbtrials_board_update_failed"), new Vector2(current.X, ScreenLayout.NoticeY),
                new Vector2(0.5f, 0.5f), ScreenLayout.NoticeScale, Color.White * current.Alpha);
            if (outgoing == null && current.State == BoardState.Offline && RetryAllowed) {
                ButtonRow.DrawCenter(Dialog.Clean("climbtrials_board_retry"), Input.MenuConfirm, dim);
            } else if (Comparing) DrawComparisonPrompts();
        }

        private void DrawComparisonPrompts() {
            ClimbTrialsModuleSettings settings = ClimbTrialsModule.Settings;
            BoardRow hovered = current.Menu?.HoveredRow;
            if (hovered != null) {
                // "Remove" wins over "Add": clearing is always allowed, adding is blockable.
                bool watched = GhostComparisons.Find(hovered) != null;
                string text = Dialog.Clean(watched
                    ? "climbtrials_remove_comparison" : "climbtrials_add_comparison");
                // The add prompt still draws, but dims when the row has a blocking reason or its
                // download is already pending.
                bool blocked = !watched && (ComparisonReason(hovered) != null || pendingAdds.Contains(Key(hovered)));
                float optionDim = dim * (blocked ? BlockedPromptAlpha : 1);
                ButtonRow.DrawCenter(text, settings.ToggleComparison.Button, optionDim);
            }
            if (GhostComparisons.All.Count == 0) return;
            // Both labels are measured and centred: anchoring one to a fixed distance left the
            // pair overlapping whenever the removal label is narrower than the add label.
            VirtualButton button = settings.ToggleComparison.Button;
            float removeWidth = ButtonRow.Width(Dialog.Clean("climbtrials_remove_comparison"), button);
            float addWidth = ButtonRow.Width(Dialog.Clean("climbtrials_add_comparison"), button);
            string clearText = Dialog.Clean("climbtrials_clear_comparisons");
            // Worked example: prompt widths 200 and 160 and a clear width of 120 give right 100
            // and left 60, so the clear prompt is centred at 960 + 100 + 48 + 60 = 1168.
            float right = Math.Max(removeWidth, addWidth) / 2, left = ButtonRow.Width(clearText, settings.ClearComparisons.Button) / 2;
            ButtonRow.DrawCenter(clearText, settings.ClearComparisons.Button, dim, ButtonRow.CenterX + right + PromptGap + left);
        }

        private void OpenGhostMenu(BoardRow row) {
            bool hasTicks = row.Ticks.HasValue;   // no ticks means no run, and no option to offer
            // No card opens without a ghost handler and a trial, or while a card is already open.
            if (ghost == null || current.Subject.Trial == null || ghostMenu != null || !hasTicks) return;
            Audio.Play(SFX.ui_main_button_select);
            Replay local = LocalPb(row);
            bool alreadyShown = GhostComparisons.IsWatched(row);
            List<GhostOption> options = [];
            if (!alreadyShown) {
                // While comparing, watching replaces the one this row was already showing.
                string key = Comparing ? "climbtrials_switch_replay" : "climbtrials_watch_replay";
                options.Add(new GhostOption(Dialog.Clean(key), () => GhostReason(row, local),
                    () => ChooseGhost(row, local, GhostChoice.Watch)));
            }
            options.Add(new GhostOption(Dialog.Clean("climbtrials_race_this_ghost"),
                () => GhostReason(row, local), () => ChooseGhost(row, local, GhostChoice.Race)));
            // Only one of cancel, remove, add or start is offered, checked in that order.
            if (GhostComparisons.Planning && alreadyShown) options.Add(new GhostOption(
                Dialog.Clean("climbtrials_cancel_comparison"), () => null, CancelPlan));
            else if (Comparing && GhostComparisons.Find(row) != null) {
                options.Add(new GhostOption(Dialog.Clean("climbtrials_remove_comparison"), () => null,
                    () => RemoveFromMenu(row)));
            } else if (Comparing && !alreadyShown) {
                options.Add(new GhostOption(Dialog.Clean("climbtrials_add_comparison"),
                    () => GhostReason(row, local), () => AddFromMenu(row, local)));
            } else if (this.options.Plans) {
                options.Add(new GhostOption(Dialog.Clean("climbtrials_start_comparison"),
                    () => GhostReason(row, local), () => ChooseGhost(row, local, GhostChoice.Plan)));
            }
            ghostMenu = new GhostMenu(row, current.Subject, current.Chunk?.BoardMode ?? BoardMode.FullTimes, options,
                Keys, this.options.InsideLevel, () => ghostMenu = null) { Depth = this.options.DepthBase - 2 };
            Scene.Add(ghostMenu);
            Place();
        }

        // Only the player's own row can have its replay on disk, and only if its
        // length matches the row's ticks.
        private Replay LocalPb(BoardRow row) {
            Trial trial = current.Subject.Trial;
            if (!row.Me || !ReplayStore.Exists(trial.Id)) return null;
            if (!ReplayStore.TryLoad(trial, out Replay replay, out string error)) {
                // A file the game cannot decode is not "no replay" — say what it said,
                // or the player blames the server.
                notice.Show(error, ScreenLayout.NoticeSeconds, true);
                return null;
            }
            // A length that differs from the row's means the file is a different run than the one
            // ranked. It is ignored, and the row then goes through the download path.
            return replay.Ticks == row.Ticks ? replay : null;
        }

        private string GhostReason(BoardRow row, Replay local) {
            // A matching local file overrides every other reason.
            if (local != null) return null;
            if (!row.Me && row.ReplayId == null && ReplaysLocked) return EventTiming.LockedReplays(current.Subject.Event);
            if (row.ReplayId == null) return Dialog.Clean("climbtrials_ghost_no_replay");
            if (row.ReplayFormat != Replay.FormatVersion) return Dialog.Clean("climbtrials_ghost_old_format");
            if (GhostCache.IsOlderTrial(row.ReplayId, row.Ticks ?? 0)) return Dialog.Clean("climbtrials_ghost_old_trial");
            if (ClimbTrialsModule.Settings.OfflineMode) return Dialog.Clean("climbtrials_offline_mode");
            // Through the card, only one ghost download runs at a time; any further choice is
            // refused with this reason until it returns.
            return downloading ? Dialog.Clean("climbtrials_ghost_downloading") : null;
        }

        private bool ReplaysLocked => current.Chunk?.ReplayMode == ReplayMode.OrganizersOnly && current.Subject.Event != null;

        private static string WatchedReason(BoardRow row) => GhostComparisons.IsWatched(row)
            ? Dialog.Clean("climbtrials_ghost_watching") : null;

        // An own row with its replay on disk has no download to blame, but a watched
        // row still cannot be added.
        private string ComparisonReason(BoardRow row)
            => (row.Me && ReplayStore.Exists(current.Subject.Trial.Id) ? null : GhostReason(row, null)) ?? WatchedReason(row);

        private static string Key(BoardRow row) => GhostComparisons.KeyOf(row) ?? "";

        private void ChooseGhost(BoardRow row, Replay local, GhostChoice choice)
            => FetchGhostThen(row, local, (trial, replay)
                => UseGhost(row, trial, replay, choice));

        // Every replay path funnels here, and a local file comes first.
        private void FetchGhostThen(BoardRow row, Replay local, Action<Trial, Replay> useReplay) {
            Trial trial = current.Subject.Trial;
            if (local != null) { useReplay(trial, local); return; }
            downloading = true;
            GhostCache.Fetch(row.ReplayId, row.Ticks ?? 0, row.Me, trial, replay => {
                // The flag is cleared before the checks, so a closed card or a removed view still
                // frees the next download.
                downloading = false;
                if (Gone || ghostMenu == null || ghostMenu.Closing) return;
                if (replay == null) {
                    // An older-trial miss gets no notice here; GhostReason names it when the card
                    // is asked again.
                    if (!GhostCache.IsOlderTrial(row.ReplayId, row.Ticks ?? 0)) {
                        notice.Show(Dialog.Clean("climbtrials_ghost_failed"), ScreenLayout.NoticeSeconds, true);
                    }
                    return;
                }
                RefreshIfOutdated(row, replay);
                useReplay(trial, replay);
            });
        }

        private void UseGhost(BoardRow row, Trial trial, Replay replay, GhostChoice choice) {
            // The card is dismissed before the choice acts, so it never lingers over a watch or a
            // race.
            ghostMenu?.Dismiss();
            if (choice == GhostChoice.Plan) GhostComparisons.Plan(row, replay, trial);
            else if (choice == GhostChoice.Watch && Comparing)
                GhostComparisons.Switch(row, replay, trial, WatchedRank());
            else ghost(trial, replay, choice == GhostChoice.Race);
        }

        // Backing out of a decided comparison releases the run rather than leaving it held
        // for a race or a watch that will never follow.
        private void CancelPlan() {
            GhostComparisons.Forget();
            ghostMenu?.Dismiss();
        }

        // The watched run's rank on this board, or the last place when it has none here.
        private int WatchedRank() {
            Board chunk = this.current.Chunk;
            BoardRow row = chunk?.Rows.Find(GhostComparisons.IsWatched) ?? chunk?.Me;
            // int.MaxValue stands for last place when the watched run is not on the chunk in hand.
            return row == null || !GhostComparisons.IsWatched(row) ? int.MaxValue : row.RankOrLast;
        }

        private void AddFromMenu(BoardRow row, Replay local) => FetchGhostThen(row, local,
            (trial, replay) => {
            GhostComparisons.Add(row, replay, trial);
            ghostMenu?.Dismiss();
        });

        private void RemoveFromMenu(BoardRow row) {
            GhostComparisons.Remove(row);
            ghostMenu?.Dismiss();
        }

        private void ToggleHovered() {
            BoardRow row = current.Menu?.HoveredRow;
            if (row == null || pendingAdds.Contains(Key(row))) return;
            if (GhostComparisons.Find(row) != null) {   // clearing always works
                GhostComparisons.Remove(row);
                Audio.Play(SFX.ui_main_button_toggle_off);
                return;
            }
            Replay local = LocalPb(row);
            // Mirror the card's own order of reasons.
            string reason = GhostReason(row, local) ?? WatchedReason(row);
            if (reason != null) { notice.Show(reason, ScreenLayout.NoticeSeconds, true); return; }
            Trial trial = current.Subject.Trial;
            // A local own run is added at once, with no download and no pending key.
            if (local != null) { AddWithToggleSound(row, local, trial); return; }
            string key = Key(row);
            pendingAdds.Add(key);
            GhostCache.Fetch(row.ReplayId, row.Ticks ?? 0, row.Me, trial, replay => {
                pendingAdds.Remove(key);  // before the Scene check: a leftover key would block this row for good
                if (Gone) return;
                // A failed download shows the specific reason if one now applies, and the generic
                // failure otherwise.
                if (replay == null) { notice.Show(GhostReason(row, null) ?? Dialog.Clean("climbtrials_ghost_failed"), ScreenLayout.NoticeSeconds, true); return; }
                RefreshIfOutdated(row, replay);
                AddWithToggleSound(row, replay, trial);
            });
        }

        private static void AddWithToggleSound(BoardRow row, Replay replay, Trial trial) {
            GhostComparisons.Add(row, replay, trial);
            Audio.Play(SFX.ui_main_button_toggle_on);
        }

        private void RefreshIfOutdated(BoardRow row, Replay replay) {
            // A changed run changes the server's best time, so the row may be stale;
            // pull the board again rather than waiting out the snapshot's expiry.
            if (replay.Ticks != row.Ticks && current.Subject.Trial is { } trial) {
                notice.Show(Dialog.Clean("climbtrials_board_outdated"), ScreenLayout.NoticeSeconds, false);
                Standings.DropTrialBoard(trial);
                Fetch(KeepSelection);
            }
        }

        private void DrawUnderMenu(Shown shown) {
            if (shown.State == BoardState.Offline) DrawMessage("climbtrials_board_unavailable", shown);
            else if (shown.State == BoardState.EventGone) DrawMessage("climbtrials_event_gone", shown);
            else {
            BoardPage page = shown.Menu?.Page;
            // Nothing is drawn under a page still loading, or one that has rows.
            if (page == null || page.Rows.Count > 0) return;
            // Empty as far as the player can tell; anything shown in their place is invented.
            if (page.BoardMode != BoardMode.OwnTimeOnly) DrawMessage("climbtrials_board_no_times", shown);
            else if (page.Me == null) DrawMessage("climbtrials_board_no_own_time", shown);
            }
        }

        // A dark cover under the board, fading in step with how far it is open.
        private sealed class Backdrop : Entity {
            private readonly LeaderboardView view;

            public Backdrop(LeaderboardView view) {
                this.view = view;
                Tag = (int)Tags.HUD | (int)Tags.PauseUpdate;
                Depth = view.options.DepthBase + 1;
            }

            public override void Render() {
                float alpha = view.options.BackdropAlpha * view.coveredBeneath;
                // A board opening over an existing backdrop cross-fades from that alpha to its own
                // as it opens. Open resets backdropFrom to zero when it finishes.
                if (view.backdropFrom > 0) alpha = MathHelper.Lerp(view.backdropFrom, alpha, view.opened);
                // The rectangle reaches one pixel past every edge of the 1920 by 1080 HUD.
                Draw.Rect(-1, -1, 1922, 1082, Color.Black * alpha);
            }
        }

        private void DrawMessage(string key, Shown shown) {
            Color color = Color.White * (shown.Alpha * dim * opened);
            TextOutline.Draw(Dialog.Clean(key), new Vector2(shown.X, BoardLayout.MessageY + rise),
                new Vector2(0.5f, 0.5f), MessageScale, color);
        }

        public readonly record struct Bookmark(string SubjectId, int Page, int Selection);

        private sealed class Shown(BoardSubject subject) {
            public readonly BoardSubject Subject = subject;
            public Board Chunk;
            public BoardState State = BoardState.Loading;
            public BoardMenu Menu;
            public readonly List<BoardMenu> Leaving = [];
            public int Turns;
            public float X = 960, Alpha = 1;
        }

        private enum BoardState { Loading, Ready, Offline, EventGone }
        private enum GhostChoice { Watch, Race, Plan }
    }
