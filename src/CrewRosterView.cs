/*
 * Builds and refreshes a left-side dock of crew cards for the player's train, plus a hover popup
 * showing one crew member's skills. Each roster Update gathers the active, player-controlled crew
 * under the train, drops cards whose crew is gone, appends cards for new crew, then sizes the dock
 * and cards to the panel. It writes the dock's share of the panel width into the split view and
 * calls Fit. Cards report hover to the tooltip through Bind, and the roster's Update drives the
 * tooltip's Update last, or hides it when the dock is hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
namespace FutureTrain
{
/// <summary>
/// Card sizes are unscaled base values. found is a scratch list cleared and refilled each Update,
/// and cards holds one entry per shown crew member in the same order as their slots in row.
/// </summary>
public sealed class CrewRosterView{const float CardWidth=128f,CardHeight=142f,Gap=6f;readonly VisualElement dock,row;readonly Label count;readonly CrewOrderInput orders;readonly TrainSplitView view;readonly List<CrewAgent> found=new();readonly List<Card> cards=new();readonly CrewSkillsTooltip skillsTooltip;public float CardScale{get;private set;}=1f;public float DockWidth{get;private set;}
public CrewRosterView(VisualElement root,CrewOrderInput input,TrainSplitView split){dock=root.Q("crew-dock");row=root.Q("crew-cards");count=root.Q<Label>("crew-count");orders=input;view=split;skillsTooltip=new(root);}
/// <summary>
/// Dispose sets HudLeftFraction to 0 and refits so the split view no longer reserves the dock's
/// width. In Update the dock is shown only when the view, its player train and the order input all
/// exist, the HUD is not hidden and the input is enabled.
/// </summary>
public void Dispose(){row.Clear();cards.Clear();found.Clear();skillsTooltip.Dispose();if(view){view.HudLeftFraction=0f;view.Fit();}}public void Update(float panelWidth,float panelHeight){bool show=view&&view.PlayerTrain&&orders&&!orders.HideHUD&&orders.isActiveAndEnabled;dock.style.display=show?DisplayStyle.Flex:DisplayStyle.None;
// A non-positive or NaN panel size returns after the dock is made visible, so the previous card
// layout and DockWidth stay in place for that frame.
if(!show){DockWidth=0f;skillsTooltip.Update(panelWidth,0f,false);if(view)view.HudLeftFraction=0f;return;}if(float.IsNaN(panelWidth)||float.IsNaN(panelHeight)||panelWidth<=0f||panelHeight<=0f)return;
// The search includes inactive children, so the filter removes destroyed, non-player and inactive
// crew afterwards.
found.Clear();view.PlayerTrain.GetComponentsInChildren(true,found);found.RemoveAll(c=>!c||!c.PlayerControlled||!c.gameObject.activeInHierarchy);
// Walking backwards keeps RemoveAt from skipping the entry after a removed card.
for(int i=cards.Count-1;i>=0;i--)if(!cards[i].Crew||!found.Contains(cards[i].Crew)){cards[i].Slot.RemoveFromHierarchy();cards.RemoveAt(i);}
// New crew are appended, so a card keeps its place once created rather than following hierarchy
// order.
foreach(var c in found)if(!cards.Exists(x=>x.Crew==c))cards.Add(Create(c));
int n=cards.Count;count.text="ЭКИПАЖ · "+n;
// For example, panelWidth 1000 gives DockWidth min(145, 300) = 145 and availableWidth 128, so
// width allows scale 1. With 5 cards and a row height of 700 the stack needs 5*142+4*6 = 734, so
// CardScale is 700/734 ≈ 0.95, and HudLeftFraction becomes 0.145.
DockWidth=Mathf.Min(CardWidth+17f,panelWidth*.3f);dock.style.width=DockWidth;float availableWidth=Mathf.Max(1f,DockWidth-17f),height=row.resolvedStyle.height;if(float.IsNaN(height)||height<=0f)height=Mathf.Max(1f,panelHeight-60f);CardScale=n==0?1f:Mathf.Min(1f,availableWidth/CardWidth,height/(n*CardHeight+(n-1)*Gap));view.HudLeftFraction=DockWidth/panelWidth;view.Fit();
// The slot carries the scaled layout size while the button is visually scaled, and the last card
// gets no bottom margin. HP text clamps health to 0..max before rounding up, and the bar turns red
// at 30% or below. The portrait falls back from the race icon to the last applied sprite, then to
// the SpriteRenderer. SetPortrait runs only when the sprite or crop changed.
for(int i=0;i<n;i++){var card=cards[i];var c=card.Crew;card.Slot.style.width=CardWidth*CardScale;card.Slot.style.height=CardHeight*CardScale;card.Slot.style.marginBottom=i==n-1?0:Gap*CardScale;card.Button.style.scale=new Scale(Vector3.one*CardScale);card.Name.text=c.DisplayName;card.Hp.text=Mathf.CeilToInt(Mathf.Clamp(c.Health,0,c.MaxHealth))+" / "+Mathf.CeilToInt(c.MaxHealth);float fraction=Mathf.Clamp01(c.Health/Mathf.Max(1,c.MaxHealth));card.Fill.style.width=Length.Percent(fraction*100f);card.Fill.style.backgroundColor=fraction<=.3f?new Color(.95f,.32f,.24f):new Color(.26f,.78f,.55f);bool alive=c.IsAlive&&c.isActiveAndEnabled;card.Button.EnableInClassList("chosen",alive&&orders.Selected==c);card.Button.EnableInClassList("dead",!alive);card.Job.text=alive?ShortStatus(c.State):"Погиб";card.Button.tooltip=c.DisplayName+" · "+c.RaceName+"\nHP "+card.Hp.text+" · "+(alive?CrewOrderInput.Status(c.State):"Погиб")+"\nЛКМ или ПКМ — выбрать; ЛКМ по вагону — приказ";var race=c.Race;var sprite=race?race.Icon:null;if(!sprite)sprite=card.Source?card.Source:c.GetComponent<SpriteRenderer>().sprite;var crop=race?race.PortraitRegion:new Rect(.30f,.44f,.46f,.36f);if(sprite&&(sprite!=card.Source||crop!=card.Crop))SetPortrait(card,sprite,crop);}
skillsTooltip.Update(panelWidth,DockWidth,true);}
/// <summary>
/// Every child ignores picking, so pointer events reach the button. Left click arrives through
/// clicked, right click through PointerUp with button 1, and both select this crew member.
/// </summary>
Card Create(CrewAgent crew){var card=new Card{Crew=crew,Slot=new VisualElement(),Button=new Button(),PortraitViewport=new VisualElement(),Portrait=new Image(),Name=new Label(),Hp=new Label(),Job=new Label(),Fill=new VisualElement()};card.Slot.AddToClassList("crew-card-slot");card.Slot.pickingMode=PickingMode.Ignore;card.Button.name="crew-card-"+crew.GetEntityId();card.Button.AddToClassList("crew-card");card.Button.focusable=false;skillsTooltip.Bind(card.Button,crew);card.PortraitViewport.AddToClassList("crew-portrait");card.Portrait.scaleMode=ScaleMode.StretchToFill;card.Portrait.style.position=Position.Absolute;card.PortraitViewport.Add(card.Portrait);card.Name.AddToClassList("crew-name");card.Hp.AddToClassList("crew-hp");card.Job.AddToClassList("crew-job");var bar=new VisualElement();bar.AddToClassList("crew-health-bar");card.Fill.AddToClassList("crew-health-fill");bar.Add(card.Fill);card.Button.Add(card.PortraitViewport);card.Button.Add(card.Name);card.Button.Add(bar);card.Button.Add(card.Hp);card.Button.Add(card.Job);foreach(var child in new VisualElement[]{card.PortraitViewport,card.Portrait,card.Name,bar,card.Fill,card.Hp,card.Job})child.pickingMode=PickingMode.Ignore;card.Button.clicked+=()=>{if(orders)orders.SelectCrew(crew);};card.Button.RegisterCallback<PointerUpEvent>(e=>{if(e.button==1){if(orders)orders.SelectCrew(crew);e.StopPropagation();}},TrickleDown.NoTrickleDown);card.Slot.Add(card.Button);row.Add(card.Slot);return card;}
/// <summary>
/// The raw crop is stored before it is normalized, so Update compares against the value it passed
/// in. The whole texture is drawn and shifted so the crop fits a 74-unit-tall viewport. The top
/// offset flips the sprite's bottom-up y. Example: a sprite rect of 100x200 at the origin with a
/// 256-tall texture and the default crop gives scale 74/72 ≈ 1.03, viewport width ≈ 47 and top ≈
/// -(256-160)*1.03 ≈ -99.
/// </summary>
static void SetPortrait(Card card,Sprite source,Rect crop){card.Source=source;card.Crop=crop;if(crop.width<=0||crop.height<=0)crop=new Rect(.30f,.44f,.46f,.36f);crop.x=Mathf.Clamp(crop.x,0,.99f);crop.y=Mathf.Clamp(crop.y,0,.99f);crop.width=Mathf.Clamp(crop.width,.01f,1-crop.x);crop.height=Mathf.Clamp(crop.height,.01f,1-crop.y);var rect=source.rect;var texture=source.texture;float scale=74f/(crop.height*rect.height);card.Portrait.image=texture;card.PortraitViewport.style.width=crop.width*rect.width*scale;card.Portrait.style.width=texture.width*scale;card.Portrait.style.height=texture.height*scale;card.Portrait.style.left=-(rect.x+crop.x*rect.width)*scale;card.Portrait.style.top=-(texture.height-rect.y-(crop.y+crop.height)*rect.height)*scale;}
/// <summary>
/// Any task not listed falls through to the default resting label.
/// </summary>
static string ShortStatus(CrewTask task)=>task switch{CrewTask.Repairing=>"Ремонт",CrewTask.FightingFire=>"Тушение",CrewTask.Healing=>"+ Лечение",CrewTask.Loading=>"Зарядка",CrewTask.Aiming=>"Прицеливание",CrewTask.MovingToFirebox=>"К топке",CrewTask.Stoking=>"Подбрасывает уголь",CrewTask.Running or CrewTask.MovingToSight or CrewTask.MovingToLoad=>"В пути",CrewTask.Waiting or CrewTask.WaitingForFire=>"Ожидание",CrewTask.Patrolling=>"Патруль",_=>"Отдых"};
/// <summary>
/// Source and Crop record the inputs last given to SetPortrait.
/// </summary>
sealed class Card{public CrewAgent Crew;public VisualElement Slot,Fill;public VisualElement PortraitViewport;public Button Button;public Image Portrait;public Label Name,Hp,Job;public Sprite Source;public Rect Crop;}}
public sealed class CrewSkillsTooltip
{
 /// <summary>
 /// Numbers are formatted with ru-RU conventions, so decimals use a comma.
 /// </summary>
 static readonly System.Globalization.CultureInfo Russian=System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
 sealed class SkillRow{public Label Heading,Bonuses,Total,Experience;public VisualElement Fill;}
 /// <summary>
 /// hovered and anchor are set only by Bind's pointer callbacks, and the four rows are indexed by
 /// casting 0..3 to CrewSkill.
 /// </summary>
 readonly VisualElement popup,hud;readonly Label title,cannon;CrewAgent hovered;VisualElement anchor;readonly SkillRow[] rows=new SkillRow[4];
 public CrewSkillsTooltip(VisualElement root)
 {
  // Every popup element ignores picking, so the popup never takes pointer events from the cards
  // beneath it.
  hud=root.Q("hud");popup=new VisualElement{name="crew-skills-tooltip",pickingMode=PickingMode.Ignore};popup.AddToClassList("panel");popup.AddToClassList("crew-skills-popup");
  title=new Label{pickingMode=PickingMode.Ignore};title.AddToClassList("title");popup.Add(title);
  for(int i=0;i<rows.Length;i++)
  {
   var row=new VisualElement{pickingMode=PickingMode.Ignore};row.AddToClassList("crew-skill-row");popup.Add(row);rows[i]=new SkillRow
   {
    Heading=Text(row,"crew-skill-"+i,"crew-skill-heading"),Bonuses=Text(row,"crew-skill-bonuses-"+i,"crew-skill-detail"),Total=Text(row,"crew-skill-total-"+i,"crew-skill-total"),Experience=Text(row,"crew-skill-xp-"+i,"crew-skill-detail")
   };
   var bar=new VisualElement{pickingMode=PickingMode.Ignore};bar.AddToClassList("crew-skill-bar");row.Add(bar);
   rows[i].Fill=new(){name="crew-skill-fill-"+i,pickingMode=PickingMode.Ignore};rows[i].Fill.AddToClassList("crew-skill-fill");bar.Add(rows[i].Fill);
  }
  cannon=Text(popup,"crew-skill-cannon","crew-skill-cannon");popup.style.display=DisplayStyle.None;hud.Add(popup);
 }
 static Label Text(VisualElement parent,string name,string className)
 {
  var label=new Label{name=name,pickingMode=PickingMode.Ignore};label.AddToClassList(className);parent.Add(label);return label;
 }
 /// <summary>
 /// Keeps up to three decimals and drops trailing zeros, so 1.25 becomes "1,25".
 /// </summary>
 static string Number(float value)=>value.ToString("0.###",Russian);
 public void Bind(Button button,CrewAgent crew)
 {
  button.RegisterCallback<PointerEnterEvent>(_=>{hovered=crew;anchor=button;});
  // Leaving clears the hover only if this button is still the anchor, so a late leave from the
  // previous card does not undo a newer enter.
  button.RegisterCallback<PointerLeaveEvent>(_=>{if(anchor==button){hovered=null;anchor=null;}});
 }
 public void Update(float width,float dockWidth,bool visible)
 {
  // A card removed from the row has no panel, so its stale hover hides the popup.
  bool shown=visible&&hovered&&anchor?.panel!=null&&hovered.gameObject.activeInHierarchy;popup.style.display=shown?DisplayStyle.Flex:DisplayStyle.None;if(!shown)return;
  title.text=hovered.DisplayName+" · "+hovered.RaceName;
  for(int i=0;i<rows.Length;i++)
  {
   // Progress is shown relative to the current level's threshold.
   var skill=(CrewSkill)i;int level=hovered.SkillLevel(skill);float xp=hovered.Skills.Experience(skill),required=CrewSkillSettings.RequiredExperience(hovered.SkillSettings,skill,level),next=CrewSkillSettings.RequiredExperience(hovered.SkillSettings,skill,level+1);bool maximum=level==CrewSkillSettings.MaxLevel;
   var row=rows[i];row.Heading.text=CrewSkillSettings.SkillName(skill)+" · ур. "+level+" / "+CrewSkillSettings.MaxLevel;
   row.Bonuses.text="Навык ×"+hovered.SkillMultiplier(skill).ToString("0.0",Russian)+" · раса ×"+Number(hovered.RacialSkillMultiplier(skill));
   bool gunnerEffect=skill==CrewSkill.Loading||skill==CrewSkill.Aiming;
   row.Total.text=(gunnerEffect?"Бонус оператора: ×":"Итого: ×")+Number(hovered.TotalSkillMultiplier(skill));if(skill==CrewSkill.Repair)row.Total.text+=" · "+Number(hovered.RepairPerSecond)+" HP/с";
   // The 0.01 floor keeps equal thresholds from dividing by zero.
   row.Experience.text=maximum?"Максимальный уровень":"Опыт: "+Mathf.Max(0,xp-required).ToString("0.#",Russian)+" / "+(next-required).ToString("0.#",Russian);row.Fill.style.width=Length.Percent(maximum?100f:100f*Mathf.Clamp01((xp-required)/Mathf.Max(.01f,next-required)));row.Fill.EnableInClassList("maximum",maximum);
  }
  // The cannon block appears only when the crew member's destination wagon has a weapon and this
  // crew member is its operator.
  var wagon=hovered.Destination;bool gunner=wagon&&wagon.CanOperateWeapon&&wagon.Operator==hovered&&wagon.HasOperator;cannon.style.display=gunner?DisplayStyle.Flex:DisplayStyle.None;
  if(gunner)
  {
   bool capped=wagon.EffectiveAccuracy>=.95f;
   cannon.text="ПУШКА С ЭТИМ ОПЕРАТОРОМ\nПерезарядка: "+wagon.EffectiveReloadSeconds.ToString("0.##",Russian)+" с\nТочность: "+(wagon.EffectiveAccuracy*100).ToString("0.#",Russian)+"%"+(capped?" · Предел":"");
  }
  // Context HUD stays bottom-aligned; skills extend upward and shrink together to keep all rows inside its height.
  float hudHeight=hud.resolvedStyle.height,popupHeight=popup.layout.height;if(float.IsNaN(popupHeight)||popupHeight<=0)popupHeight=480;
  // Scale is capped at 1 by the width left beside the dock over 370 and by the HUD height over the
  // popup height. The popup height falls back to 480 before its first layout. For example, a
  // 400-high HUD and a 480-high popup give (400-16)/480 = 0.8.
  float scale=Mathf.Clamp(Mathf.Min(1,(width-dockWidth-16)/370f,(hudHeight-16)/popupHeight),.01f,1);popup.style.scale=new Scale(Vector3.one*scale);
  popup.style.left=dockWidth+8;
  // The popup's bottom lines up with the hovered card's bottom and is clamped so the scaled popup
  // keeps an 8-unit margin inside the HUD.
  popup.style.bottom=Mathf.Clamp(hud.worldBound.yMax-anchor.worldBound.yMax,8,Mathf.Max(8,hudHeight-popupHeight*scale-8));
 }
 public void Dispose(){popup.RemoveFromHierarchy();hovered=null;anchor=null;}
}
}
