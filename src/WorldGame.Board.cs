/*
 * Runs the immediate-mode GUI layer of the world game: it builds GUI styles once, scales the
 * design canvas into the screen's safe area, and then hands drawing to one screen according to
 * screenState. The board code draws region fills, guide outlines, routes, attack effects and an
 * inspection card, and then turns mouse or touch input into panning, zooming and region picks.
 * SelectRegion applies the rules of the current phase and writes the shared selected, target and
 * amount fields that the drawing code reads back. Lifecycle callbacks and Action save through
 * Save, which writes an online host file, a tactical save or a classic save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Netcode;
using UnityEngine.SceneManagement;
using BraleMex.Online;

namespace BraleMex
{
public partial class WorldGame : MonoBehaviour
{
    /// <summary>
    /// The null check on label makes every later call return at once, so all styles are built
    /// together here. Derived styles copy their parent, so label must exist before small, heading
    /// and counter, and heading before title.
    /// </summary>
    void Styles()
    {
        if(label!=null)return;

        // Font fallback order: the atlas body font, then a bundled resource, then Unity's built-in
        // runtime font.
        Font body=AtlasGraphics.BodyFont ?? Resources.Load<Font>("World/Manrope") ??
                  Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        label=new GUIStyle(GUI.skin.label){
            font=body,fontSize=20,wordWrap=true,clipping=TextClipping.Overflow
        };
        label.normal.textColor=new Color32(238,229,208,255);

        small=new GUIStyle(label){fontSize=16,clipping=TextClipping.Overflow};

        heading=new GUIStyle(label){fontSize=28,fontStyle=FontStyle.Bold};
        title=new GUIStyle(heading){fontSize=30};

        button=new GUIStyle(GUI.skin.button){
            font=body,fontSize=19,wordWrap=true,
            alignment=TextAnchor.MiddleCenter,padding=new RectOffset(12,12,6,6),
            border=new RectOffset()
        };
        button.normal.textColor=Color.white;
        // Each button state gets its own 1x1 texture. OnDestroy destroys these three, so any new
        // texture made here needs matching cleanup there.
        buttonNormal=Solid(new Color32(37,78,92,255));
        buttonHover=Solid(new Color32(56,101,111,255));
        buttonActive=Solid(new Color32(68,125,119,255));
        button.normal.background=buttonNormal;
        button.hover.background=buttonHover;
        button.active.background=buttonActive;
        // The focused state reuses the normal texture, so a focused button looks the same as an
        // idle one.
        button.focused.background=buttonNormal;

        counter=new GUIStyle(label){fontSize=15,alignment=TextAnchor.MiddleCenter,
                                    fontStyle=FontStyle.Bold,clipping=TextClipping.Overflow};
        counter.normal.textColor=new Color32(9,38,50,255);
    }

    /// <summary>
    /// The 1x1 texture is stretched by GUI drawing to fill any rect. The caller owns it and must
    /// Destroy it.
    /// </summary>
    Texture2D Solid(Color color)
    {
        Texture2D texture=new Texture2D(1,1);
        texture.SetPixel(0,0,color);
        texture.Apply();
        return texture;
    }

    void OnDestroy()
    {
        // Unsubscribing keeps the service from holding a delegate to this destroyed component.
        atlasDiceStage?.Dispose();
        atlasDiceStage=null;
        if(UpdateNotificationService.Instance!=null)
        {
            UpdateNotificationService.Instance.OnValidUpdateMessageReceived -=
                OnNotificationServiceUpdateReceived;
        }
        ReleaseSaveSession();
        // Unity's implicit bool check skips textures that were never created or are already
        // destroyed.
        if(circle) Destroy(circle);
        if(buttonNormal) Destroy(buttonNormal);
        if(buttonHover) Destroy(buttonHover);
        if(buttonActive) Destroy(buttonActive);
    }

    /// <summary>
    /// The message payload is ignored, and any valid update message only starts a silent update
    /// check.
    /// </summary>
    void OnNotificationServiceUpdateReceived(string title,string body,string releaseId,int buildCode)
    {
        StartSilentAutoUpdateCheck(null);
    }

    /// <summary>
    /// Mobile platforms can end a paused app without a quit callback, so the match is saved when
    /// pausing.
    /// </summary>
    void OnApplicationPause(bool paused){if(paused&&model!=null)Save();HandleOnlineApplicationPause(paused);}
    public void OnApplicationFocus(bool focused)
    {
        appFocused=focused;
        if(!focused)
        {
            dragging=false;
            mapTouch.Cancel();
            ignoreBoardMouseUntil=Time.unscaledTime+0.2f;
        }
        else
        {
            UpdateNotificationService.Instance?.OnApplicationFocus(true);
        }
        HandleOnlineApplicationFocus(focused);
    }
    void OnApplicationQuit()
    {
        if(model!=null) Save();
    }

    void Save()
    {
        // Preview and unresolvedSave return with no write and no warning.
        if(Preview || unresolvedSave) return;
        // In an online match only the host writes, to online-match.json beside savePath, and write
        // errors are swallowed. Clients return without writing anything.
        if(isOnlineMatch)
        {
            if(BraleMex.Online.OnlineManager.Instance!=null
                && BraleMex.Online.OnlineManager.Instance.IsHost)
            {
                try
                {
                    WorldSave.Write(Path.Combine(Path.GetDirectoryName(savePath), "online-match.json"), map, model.State);
                }catch{}
            }
            return;
        }
        // Tactical matches go to their own path and return early, so they never overwrite the
        // classic save.
        if(model!=null && model.State!=null && model.State.isTacticalBirlikMatch)
        {
            try
            {
                // If EnsureSaveSessionFor declines, the method returns quietly and leaves
                // saveWarning and ActiveLocalMode as they were.
                if(!EnsureSaveSessionFor(TacticalSavePath)) return;
                WorldSave.Write(TacticalSavePath,map,model.State);
                ActiveLocalMode="tactical";
                saveWarning="";
            }
            catch(Exception exception)
            {
                // On failure the warning stays in saveWarning and is shown, and ActiveLocalMode
                // keeps its previous value.
                saveWarning="Son değişiklikler kaydedilemedi.";
                Debug.LogWarning("TACTICAL_SAVE_FAILURE "+exception.Message);
                Notify(saveWarning);
            }
            return;
        }
        try
        {
            if(!EnsureSaveSessionFor(savePath)) return;
            WorldSave.Write(savePath,map,model.State);
            ActiveLocalMode="classic";
            saveWarning="";
        }
        catch(Exception exception)
        {
            saveWarning="Son değişiklikler kaydedilemedi. Ayarlar'dan yeniden deneyebilirsin.";
            Debug.LogWarning("WORLD_SAVE_FAILURE "+exception.GetType().Name+": "+exception.Message);
            Notify(saveWarning);
        }
    }
    /// <summary>
    /// Repeating the same text is ignored while more than 1 s of its display remains. Otherwise the
    /// display restarts for 3.5 s. Example: a message shown at t=10 runs to 13.5, a repeat at t=12
    /// is dropped (12 &lt; 12.5), and a repeat at t=13 extends it to 16.5.
    /// </summary>
    void Notify(string text){
        if(string.IsNullOrEmpty(text)) return;
        if(message==text && Time.realtimeSinceStartup<messageUntil-1f) return;
        message=text;
        messageUntil=Time.realtimeSinceStartup+3.5f;
    }
    /// <summary>
    /// Runs a game action and saves only if it returned normally. An exception becomes an on-screen
    /// message, and the method returns false without saving.
    /// </summary>
    bool Action(Action action)
    {
        try
        {
            action();
            Save();
            return true;
        }
        catch(Exception exception){Notify(exception.Message);return false;}
    }
    string Player(int id)
    {
        // Outside team mode, id 0 is the red side and every other id is the second side. With a
        // computer opponent, the red name gets a suffix and the other side gets a fixed label.
        // Empty names fall back to the fixed labels.
        if(!model.IsTeamMode)
        {
            if(id==0) return model.State.computerOpponent?
                (string.IsNullOrEmpty(model.State.player1Name)?"Sen (kırmızı)":model.State.player1Name+" (kırmızı)"):
                (string.IsNullOrEmpty(model.State.player1Name)?"Kırmızı":model.State.player1Name);
            return model.State.computerOpponent?"Bilgisayar":
                (string.IsNullOrEmpty(model.State.player2Name)?"Mavi":model.State.player2Name);
        }
        return model.PlayerName(id);
    }
    /// <summary>
    /// Indexes the labels by the Phase integer value, so it relies on Phase values 0-3 matching
    /// this label order. Any larger value would throw.
    /// </summary>
    string PhaseText(){return new[]{"Yerleştirme","Saldırı","Takviye","Maç bitti"}[(int)model.State.phase];}
    /// <summary>
    /// Restores GUI.color so later draws are not tinted.
    /// </summary>
    void Fill(Rect r,Color c){Color old=GUI.color;GUI.color=c;GUI.DrawTexture(r,pixel);GUI.color=old;}
    bool Button(Rect r,string text,bool enabled=true)
    {
        // Returns false while ignoreUiClickUntil is active; the board drag sets it, so releasing a
        // pan cannot press a button.
        if(Time.unscaledTime<ignoreUiClickUntil) return false;
        bool oldEnabled=GUI.enabled;
        // AND-ing with the old value lets a caller disable a button but never enable it inside an
        // already disabled GUI scope.
        GUI.enabled=enabled&&oldEnabled;
        bool result=AtlasGraphics.Button(r,text,v1BtnDark??button);
        GUI.enabled=oldEnabled;
        return result;
    }

    public void SelectRegion(int id)
    {
        MatchState state=model.State;
        // Clicks are refused during an opponent's online turn and ignored during the computer's
        // turn, before any selection state changes.
        if (isOnlineMatch && !IsOnlineMyTurn())
        {
            Notify("Şu anda sıra sende değil. " + model.PlayerName(state.player) + " oyuncusunun turu bekleniyor.");
            return;
        }
        if(ComputerTurn) return;
        touchInspectedRegion = -1;
        PlayCue(GameCue.Select);
        // Draft: the region must be the player's own or a living teammate's. Teammate aid also
        // needs budget left, and a region at the army cap is refused.
        if(state.phase==Phase.Draft)
        {
            bool owned=state.owners[id]==state.player;
            bool teammateAid=!owned && model.IsTeamMode &&
                             model.Team(state.owners[id])==model.Team(state.player) &&
                             !model.IsEliminated(state.owners[id]);
            if(!owned && !teammateAid)
            {
                Notify("Burası rakip ("+model.PlayerName(state.owners[id])+
                       ") bölgesi. Yalnızca kendi veya yaşayan müttefikinin bölgelerine takviye yapabilirsin.");
                return;
            }
            if(teammateAid && model.RemainingDraftAidBudget<=0)
            {
                Notify("Bu tur müttefik yardım bütçeni ("+model.DraftAidBudget+" asker) doldurdun.");
                return;
            }
            if(state.troops[id]>=model.EffectiveArmyCap)
            {
                Notify("Bu bölge azami asker kapasitesine ("+model.EffectiveArmyCap+") ulaştı. Başka bir bölge seç.");
                return;
            }
            selected=id;target=-1;
            // amount is clamped to 1..maxAmount, where maxAmount is the reserve limited by the
            // room under the cap (and by the aid budget for a teammate). Example: reserve 5, cap
            // 10, troops 8 gives max 2, so an amount of 4 becomes 2. With a reserve of 0, Math.Max
            // keeps the upper bound at 1.
            int maxAmount=owned?Math.Min(state.reserve,model.EffectiveArmyCap-state.troops[id])
                :Math.Min(state.reserve,Math.Min(model.RemainingDraftAidBudget,
                    model.EffectiveArmyCap-state.troops[id]));
            amount=Mathf.Clamp(amount,1,Math.Max(1,maxAmount));
        }
        else if(state.phase==Phase.Attack)
        {
            // Attack: clicking an own region always makes it the new source and clears the target,
            // even with fewer than 2 troops, which only triggers a warning.
            if(selected< 0 || state.owners[id]==state.player)
            {
                if(state.owners[id]==state.player)
                {
                    if(state.troops[id]<2) Notify("Saldırı için kaynak bölgede en az 2 asker olmalıdır (1 asker bölgeyi korumak için kalır).");
                    selected=id;target=-1;return;
                }
                Notify("Önce saldırmak için en az 2 askeri olan kendi bölgenden birini seç.");
                return;
            }
            if(model.IsTeamMode && model.Team(state.owners[id])==model.Team(state.player))
            {
                Notify("Takım arkadaşının ("+model.PlayerName(state.owners[id])+") bölgesine saldıramazsın.");
                target=-1;return;
            }
            // Adjacency is checked against the source region's neighbor list. A non-neighbor
            // clears the target.
            if(selected>0 && !model.Region(selected).neighbors.Contains(id))
            {
                Notify(model.Region(id).name+", "+model.Region(selected).name+
                       " bölgesine komşu değil. Yalnızca komşu rakip bölgelere saldırabilirsin.");
                target=-1;return;
            }
            target=id;
        }
        else if(state.phase==Phase.Fortify)
        {
            // Fortify: after the one transfer of the turn, every click is refused.
            if(state.fortified)
            {
                Notify("Bu tur takviye hakkını zaten kullandın. 'Turu bitir'e basabilirsin.");
                return;
            }
            // With no valid own source, an own click becomes the source. Teammate and enemy clicks
            // each get their own message.
            if(selected<0 || state.owners[selected]!=state.player)
            {
                if(state.owners[id]!=state.player)
                {
                    if(model.IsTeamMode && model.Team(state.owners[id])==model.Team(state.player) && !model.IsEliminated(state.owners[id]))
                    {
                        Notify("Takviye kaynağı kendi bölgen olmalıdır. Müttefikinden asker çekemezsin.");
                        return;
                    }
                    Notify("Takviye için önce asker aktarmak istediğin kendi bölgeni seç.");
                    return;
                }
                if(state.troops[id]<2) Notify("Asker aktarmak için bölgede en az 2 asker olmalıdır.");
                selected=id;target=-1;return;
            }
            // Clicking the source again keeps it and clears the target.
            if(selected==id)
            {
                selected=id;target=-1;return;
            }
            bool ownTarget=state.owners[id]==state.player;
            bool teammateTarget=!ownTarget&&model.IsTeamMode&&model.Team(state.owners[id])==model.Team(state.player)&&!model.IsEliminated(state.owners[id]);
            if(ownTarget||teammateTarget)
            {
                // FortifyError decides the remaining legality. amount is then clamped to
                // MaxFortifyAmount in the same way as in the draft.
                string error=model.FortifyError(selected,id);
                if(error!=null){Notify(error);target=-1;return;}
                target=id;
                int max=model.MaxFortifyAmount(selected,target);
                amount=Mathf.Clamp(amount,1,Math.Max(1,max));
            }
            else
            {
                Notify("Takviye hedefi kendi bölgen veya yaşayan bir müttefikinin bölgesi olmalıdır.");
                target=-1;
                return;
            }
        }
    }

    void OnGUI()
    {
        // Nothing draws until a model exists. Styles and the other init calls run each pass but
        // guard their own setup.
        if(model==null)return;Styles();InitV1Styles();ApplyAtlasStyles();
        Rect safe=Screen.safeArea;if(safe.width<1 || safe.height<1)return;
        // Fits a 1600x900 design into the safe area without distortion. The design size is the
        // safe area in design units, so wider screens get more design width. Example: a 2400x1080
        // safe area gives scale min(1.5,1.2)=1.2 and a 2000x900 design.
        float scale=Mathf.Min(safe.width/1600f,safe.height/900f);
        float designWidth=safe.width/scale,designHeight=safe.height/scale;
        // The scale is published before drawing. The matrix below offsets y by
        // Screen.height-safe.yMax because Screen.safeArea measures y from the bottom while IMGUI
        // measures from the top.
        GameplayLayout.CurrentScale=scale;
        // The design is laid out in the safe area's own coordinate space.
        GUI.matrix=Matrix4x4.TRS(new Vector3(safe.x,Screen.height-safe.yMax,0f),Quaternion.identity,new Vector3(scale,scale,1));
        // Each non-gameplay screen returns early, and any other state falls through to the
        // gameplay view.
        if(screenState==ScreenState.MainMenu){DrawV1MainMenu(designWidth,designHeight);return;}
        if(screenState==ScreenState.Setup){DrawV1Setup(designWidth,designHeight);return;}
        if(screenState==ScreenState.OnlineLobby){DrawV1OnlineLobby(designWidth,designHeight);return;}
        if(screenState==ScreenState.TacticalBattle){DrawTacticalBattleScreen(designWidth,designHeight);return;}
        DrawV1Gameplay(designWidth,designHeight);
    }

    Rect MapRect(Rect area)
    {
        return MapNavigation.View(area,zoom,pan);
    }

    /// <summary>
    /// Draws the board layers in a fixed order: sea links, region fills, guide and selection
    /// outlines, route, attack effects, badges, feedback, edge vignette, inspection card. After
    /// EndGroup it handles input for the same area.
    /// </summary>
    void DrawBoard(Rect area,bool interactive)
    {
        // sc converts region coordinates into view pixels, and every region rect below is built as
        // view origin plus region coordinates times sc.
        var r=MapRect(area); float sc=r.width/2200f;
        // Hover is suppressed while the conquest banner is showing under the pointer.
        bool bannerCovers=Time.unscaledTime<conquestBannerUntil &&
            BattleLayout.GetConquestBannerRect(area).Contains(Event.current.mousePosition);
        hovered=interactive&&!SuppressBoardMouse&&!bannerCovers?RegionAt(area,r,Event.current.mousePosition):-1;
        int inspected=EffectiveInspectedRegion;
        // Drawing until EndGroup is local to area and clipped to it.
        GUI.BeginGroup(area);
        if(seaLinks!=null)
        {
            GUI.color=Color.white;
            DrawMapTexture(r,seaLinks);
        }
        // Attack indicators and other map markers sit underneath the regional name
        // badges, so a direction indicator does not obscure the names of the
        // territories around it.
        foreach(var region in map.regions)
        {
            Color fill=PlayerColor(model.State.owners[region.id]);
            // During conquest feedback the captured region's color blends from the previous
            // owner's color to the new owner's color as the feedback progresses.
            if(MovementVisible && lastFeedback.target==region.id && lastFeedback.kind==FeedbackKind.Conquest)
                fill=Color.Lerp(PlayerColor(lastFeedback.previousOwner),PlayerColor(lastFeedback.owner),lastFeedback.Progress(Time.unscaledTime));
            GUI.color=fill;
            DrawMapTexture(new Rect(r.x+region.x*sc,r.y+region.y*sc,region.w*sc,region.h*sc),textures[region.id]);
        }
        GUI.color=Color.white;
        // With the guide on, every region whose AttackError or FortifyError is null, meaning a
        // legal target from the source, is outlined.
        if(model.State.guideEnabled && selected>0)
        {
            if(model.State.phase==Phase.Attack)
            {
                foreach(var region in map.regions)
                    if(region.id!=selected && model.AttackError(selected,region.id)==null)
                        Outline(region.id,r,sc,new Color(1,.35f,.25f,.85f));
            }
            else if(model.State.phase==Phase.Fortify)
            {
                foreach(var region in map.regions)
                    if(region.id!=selected && model.FortifyError(selected,region.id)==null)
                        Outline(region.id,r,sc,new Color(.42f,.95f,.82f,.85f));
            }
        }
        // Later outlines draw on top. The selected and target outlines come last, and the
        // highlights for the last changed and inspected regions are skipped when they coincide
        // with either.
        if(lastChangedRegion>0 && lastChangedRegion!=selected && lastChangedRegion!=target)
            Outline(lastChangedRegion,r,sc,new Color(.96f,.76f,.28f,.8f));
        if(inspected>0 && inspected!=selected && inspected!=target)
            Outline(inspected,r,sc,new Color(1,1,1,.65f));
        if(selected>0) Outline(selected,r,sc,new Color(1,.88f,.2f,1));
        if(target>0) Outline(target,r,sc,new Color(1,.55f,.1f,1));
        if(selected>0 && target>0)
        {
            // Fortify routes follow the owned path between the two regions, while attacks are a
            // direct two-point line. Only the intermediate regions (indices 1 to Length-2) get an
            // extra outline.
            var route=model.State.phase==Phase.Fortify?model.OwnedPath(selected,target):new[]{selected,target};
            DrawRoute(route,r,sc,model.State.phase==Phase.Fortify?Color.cyan:new Color(1,.65f,.2f),3.5f);
            for(int i=1;i<route.Length;i++) if(i<route.Length-1) Outline(route[i],r,sc,new Color(.42f,.95f,.82f,.8f));
        }
        if(lastAttackTrail!=null&&lastAttackTrail.IsActiveOnMap)
            DrawAttackMapAnimation(lastAttackTrail.source,lastAttackTrail.target,r,sc);
        // The online attack route is drawn unless it matches the active local trail, so the same
        // attack is not animated twice.
        if(GetActiveAttackMapRoute(out int onlineAttackSource,out int onlineAttackTarget))
        {
            if(lastAttackTrail==null||!lastAttackTrail.IsActiveOnMap||
                lastAttackTrail.source!=onlineAttackSource||lastAttackTrail.target!=onlineAttackTarget)
            {
                DrawAttackMapAnimation(onlineAttackSource,onlineAttackTarget,r,sc);
            }
        }
        int viewer=ActivePerspectivePlayer;
        // viewer and viewerTeam decide the self, teammate or enemy suffix on the inspection card.
        int viewerTeam=model.IsTeamMode?model.Team(viewer):0;
        foreach (var region in map.regions)
            DrawAtlasRegionBadge(region, r, sc, area);
        DrawFeedback(r,sc,area);

        // Atlas-Masa V1: subtle dark-navy overlay on the edges.
        Color vignetteColor = new Color32(12, 24, 34, 255);
        Fill(new Rect(0, 0, area.width, 16), vignetteColor);
        Fill(new Rect(0, area.height - 16, area.width, 16), vignetteColor);
        Fill(new Rect(0, 0, 16, area.height), vignetteColor);
        Fill(new Rect(area.width - 16, 0, 16, area.height), vignetteColor);

        if(inspected>0)
        {
            Region region=model.Region(inspected);
            Rect card=GameplayLayout.GetInspectionCardRect(area.width,area.height);
            Fill(card,V1Theme.InsetDark);
            DrawRectOutline(card,new Color(V1Theme.BrassEdge.r,V1Theme.BrassEdge.g,V1Theme.BrassEdge.b,.4f),1f);
            int owner=model.State.owners[inspected];
            string suffix="";
            if(model.IsTeamMode)
            {
                if(owner==viewer) suffix=" [SEN]";
                else if(model.Team(owner)==viewerTeam) suffix=" [TAKIM ARKADAŞI]";
                else suffix=" [DÜŞMAN]";
            }
            // Players are shown with 1-based numbers, so owner 0 appears as P1.
            string lines="P"+(owner+1)+" · "+model.PlayerName(owner);
            if(model.IsTeamMode) lines+=" ("+model.TeamName(model.Team(owner))+")";
            lines+=" · "+model.State.troops[inspected]+" asker";
            AtlasGraphics.Label(new Rect(card.x+12,card.y+6,276,52),region.name+suffix+"\n"+lines,v1Small??small);

            // The close button exists only for inspections opened by a tap. Hover inspection needs
            // no close button.
            if(touchInspectedRegion>0)
            {
                Rect closeRect=GameplayLayout.GetInspectionCardCloseRect(area.width,area.height);
                if(Button(closeRect,"✕",true))
                    touchInspectedRegion=-1;
            }
        }
        GUI.EndGroup();
        // Input runs after EndGroup, so p is in the caller's coordinates and is compared with area
        // directly.
        if(interactive && !SuppressBoardMouse)
        {
            Event e=Event.current;
            Vector2 p=e.mousePosition;
            if(e.type==EventType.ScrollWheel && area.Contains(p))
            {
                // Each scroll step zooms in or out by a factor of 1.15 around the pointer's
                // position inside area.
                MapNavigation.ZoomAt(area,p-area.position,zoom*(e.delta.y<0f?1.15f:1f/1.15f),ref zoom,ref pan);
                e.Use();
            }
            // Presses on the touch inspection card or the banner never start a drag, so their own
            // controls can receive the click.
            bool overInspectionCard=touchInspectedRegion>0 &&
                GameplayLayout.GetInspectionCardRect(area.width,area.height).Contains(p-area.position);
            bool overBanner=Time.unscaledTime<conquestBannerUntil &&
                BattleLayout.GetConquestBannerRect(area).Contains(p);
            if(e.type==EventType.MouseDown && e.button==0 && area.Contains(p)
                 && !overInspectionCard && !overBanner)
            {dragging=true;moved=false;pointerStart=p;dragStart=p;panStart=pan;e.Use();}
            if(e.type==EventType.MouseDrag && dragging)
            {
                // A drag counts only after the pointer moves more than 7 units. From then on it
                // pans from the saved start pan and blocks UI clicks for 0.15 s.
                if(Vector2.Distance(pointerStart,p)>7f) moved=true;
                if(moved){pan=panStart+p-dragStart;ClampPan(area);ignoreUiClickUntil=Time.unscaledTime+0.15f;}
                e.Use();
            }
            if(e.type==EventType.MouseUp && dragging)
            {
                dragging=false;
                // A release without movement is a tap. During the computer's or an opponent's
                // online turn it only inspects the region. Otherwise it clears the inspection and
                // selects the region, and a tap on empty map clears the inspection.
                if(!moved && !overBanner)
                {
                    int hit=RegionAt(area,r,p,Application.isMobilePlatform);
                    if (hit>0)
                    {
                        if (ComputerTurn || (isOnlineMatch && !IsOnlineMyTurn()))
                            touchInspectedRegion = hit;
                        else
                        {
                            touchInspectedRegion = -1;
                            SelectRegion(hit);
                        }
                    }
                    else touchInspectedRegion=-1;
                }
                e.Use();
            }
        }
    }

    /// <summary>
    /// Hit tests in order: a 16-unit inset that excludes the vignette edge, atlas counter icons,
    /// map counters, then the id-map pixel. Touch input falls back to the lenient counter test when
    /// the pixel gives no region.
    /// </summary>
    int RegionAt(Rect area,Rect view,Vector2 pointer,bool touch=false)
    {
        if(!new Rect(area.x+16,area.y+16,area.width-32,area.height-32).Contains(pointer))return -1;
        int iconHit=AtlasCounterAt(view,area.size,pointer-area.position);
        if(iconHit>0) return iconHit;
        int counterHit=MapPicking.Counter(map,view,area.size,zoom,pointer-area.position);
        if(counterHit>0)return counterHit;
        // The pointer is converted to source-pixel coordinates and checked against the id-map
        // bounds.
        Vector2 source=MapCoordinates.Pixel(area,view,pointer);int x=Mathf.FloorToInt(source.x),y=Mathf.FloorToInt(source.y);
        if(x<0||x>=2200||y<0||y>=1110)return -1;
        // Rows are flipped because texture pixel rows count from the bottom. Only values 1 to 42
        // are accepted as region ids.
        int id=hit!=null?PixelAccess.GetPixel32Safe(hit,x,1109-y):0;
        if (id>=1 && id<=42) return id;
        return touch ? MapPicking.Counter(map,view,area.size,zoom,pointer - area.position,true) : -1;
    }
    void Outline(int id,Rect view,float scale,Color color)
    {
        // Runs only on Repaint. The outline rect is grown by 4 source units on every side around
        // the region's bounds.
        if(Event.current.type!=EventType.Repaint)return;
        Region region=model.Region(id);GUI.color=color;
        DrawMapTexture(new Rect(view.x+(region.x-4)*scale,view.y+(region.y-4)*scale,(region.w+8)*scale,(region.h+8)*scale),outlines[id]);GUI.color=Color.white;
    }

    void DrawMapTexture(Rect rect,Texture2D texture)
    {
        // Only draw the visible part of the source. TexCoords remain a pure
        // view-to-source affine mapping.
        float left=Mathf.Max(0,rect.x),top=Mathf.Max(0,rect.y);
        float right=Mathf.Min(board.width,rect.xMax),bottom=Mathf.Min(board.height,rect.yMax);
        if(right<=left || bottom<=top)return;
        Rect draw=new Rect(left,top,right-left,bottom-top);
        Rect coords=new Rect((left-rect.x)/rect.width,1f-(bottom-rect.y)/rect.height,
            draw.width/rect.width,draw.height/rect.height);
        GUI.DrawTextureWithTexCoords(draw,texture,coords,true);
    }

    void ShowFeedback(int from,int to,int count,int owner,int previous,FeedbackKind kind,
                      bool deferred=false)
    {
        // The highlighted region is the destination when there is one, otherwise the source.
        lastChangedRegion=to>0?to:from;
        lastFeedback=new MapFeedback(from,to,count,owner,previous,kind,
            kind==FeedbackKind.Transfer?model.OwnedPath(from,to):null);
        // Deferred feedback leaves its start time unset and plays no cue. ReplayFeedback later
        // sets the start time.
        if(!deferred)
        {
            lastFeedback.started=Time.unscaledTime;
            PlayMovementCue(kind);
        }
    }

    /// <summary>
    /// Frames the feedback route's region centers with the camera, then restarts its animation from
    /// now.
    /// </summary>
    void ReplayFeedback(Rect area)
    {
        if(lastFeedback==null)return;
        Vector2[] points=lastFeedback.Route.Select(id=>{var r=model.Region(id);return new Vector2(r.cx,r.cy);}).ToArray();
        // When the route crosses the seam, show the whole board instead of focusing
        // across the gap.
        if(MapTopology.CrossesSeam(points)) {zoom=1f;pan=Vector2.zero;}
        else MapNavigation.Focus(area,points,ref zoom,ref pan);
        lastFeedback.started=Time.unscaledTime;
    }

    /// <summary>
    /// Maps region ids to region center points in region coordinates.
    /// </summary>
    Vector2[] RoutePoints(IReadOnlyList<int> route)=>
        route.Select(id=>{var r=model.Region(id);return new Vector2(r.cx,r.cy);}).ToArray();

    /// <summary>
    /// Draws a board route as explicit finite segments.
    /// </summary>
    void DrawRoute(IReadOnlyList<int> route,Rect view,float scale,Color color,float width)
    {
        if(Event.current.type!=EventType.Repaint) return;
        // Segments come from MapTopology instead of joining consecutive points directly, and each
        // segment is scaled into the view.
        foreach(MapSegment segment in MapTopology.Segments(RoutePoints(route)))
            DrawLine(view.position+segment.from*scale,view.position+segment.to*scale,color,width);
    }

    // Renders a continuously pulsating field of fire and a central swell directly in the map.
    void DrawAttackMapAnimation(int srcId, int tgtId, Rect m, float f)
    {
        if (Event.current.type != EventType.Repaint) return;
        // The atlas effect replaces this fallback drawing whenever atlas graphics are available.
        if(AtlasGraphics.Available){DrawAtlasAttackEffect(srcId,tgtId,m,f);return;}

        var src = model.Region(srcId);
        var tgt = model.Region(tgtId);
        if (src == null || tgt == null) return;

        // Both centers go through MapTopology.Unwrap before they are scaled and interpolated.
        Vector2[] pts=MapTopology.Unwrap(new[]{new Vector2(src.cx,src.cy),new Vector2(tgt.cx,tgt.cy)});
        Vector2 sPos = new Vector2(m.x + pts[0].x * f, m.y + pts[0].y * f);
        Vector2 tPos = new Vector2(m.x + pts[1].x * f, m.y + pts[1].y * f);
        // Reduced motion slows the particle cycle from 1.8 to 0.8 per second.
        float speed=preferences!=null&&preferences.reducedMotion?.8f:1.8f;
        float phase=Time.unscaledTime*speed;

        // 6 continuously travelling particles whose size and alpha start and end at zero.
        int particles=6;
        for (int i=0; i<particles; i++)
        {
            // The particles are spread evenly along the line and loop from source to target.
            // Example: phase 0.3 and i=2 give t≈0.633, a size of about 11.6 and an alpha of about
            // 0.91.
            float t=(phase+i/(float)particles)%1f;
            var pos=Vector2.Lerp(sPos,tPos,t);
            float particleSize=7f+5f*Mathf.Sin(t*Mathf.PI);
            float alpha=Mathf.Sin(t*Mathf.PI);
            GUI.color=new Color(1f,0.42f,0.15f,alpha*0.95f);
            DrawMapTexture(new Rect(pos.x - particleSize * 0.5f, pos.y - particleSize * 0.5f, particleSize, particleSize), circle);
        }

        // A continuous swell halfway between source and target.
        Vector2 mid = Vector2.Lerp(sPos, tPos, 0.5f);
        // midPulse runs from 0 to 1, so the swell's size ranges from 13 to 19 and its alpha from
        // 0.65 to 1.
        float midPulse=0.5f+0.5f*Mathf.Sin(Time.unscaledTime*8f);
        float markerSize = 13f+midPulse*6f;
        GUI.color = new Color(1f, 0.88f, 0.25f, 0.65f+midPulse*0.35f);
        DrawMapTexture(new Rect(mid.x - markerSize * 0.5f, mid.y - markerSize * 0.5f, markerSize, markerSize), circle);

        // Pulsating map marker around the attacked (target) region to draw attention.
        Vector2 tgtPos = new Vector2(m.x + tgt.cx * f, m.y + tgt.cy * f);
        // The base size grows with the square root of zoom and is clamped to 13-26. At zoom 1 it
        // is 15, so the half-size pulses between 20 and 28 while the alpha falls from 0.6 to 0.3.
        float baseSize = Mathf.Clamp(15f * Mathf.Sqrt(zoom), 13f, 26f);
        float pulse=0.5f+0.5f*Mathf.Sin(Time.unscaledTime*6f);
        float size = baseSize + 5f + pulse*8f;
        GUI.color = new Color(1f, 0.22f, 0.12f, 0.6f*(1f-pulse*0.5f));
        DrawMapTexture(new Rect(tgtPos.x - size, tgtPos.y - size, size * 2f, size * 2f), circle);

        // Resets the tint so later GUI drawing is not colored.
        GUI.color = Color.white;
    }
}

}
