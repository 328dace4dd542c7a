/*
 * Builds a fixed, short route map from a seed. The route runs start, battle, shop, event, battle
 * and shop, then splits into two event nodes in column 6 that both lead to a boss. The local
 * helpers all draw from one Random created from the seed, so the same seed and settings give the
 * same map. Because of that, changing the order of generation calls changes every later draw.
 */
using System;
using System.Linq;

namespace FutureTrain
{
    internal static class QuickRoute
    {
        internal static RouteMapPlan Generate(RouteMapSettings settings, RunProgressionSettings progression, int seed)
        {
            settings.Validate();
            var map=new RouteMapPlan(seed);var random=new Random(seed);
            // Ids equal the node's index in map.Nodes. A node is linked from the previous node's
            // Next list only when a previous node is given.
            RouteNode Node(int column,RouteNodeKind kind,RouteNode previous,float lane=.5f){var node=new RouteNode{Id=map.Nodes.Count,Column=column,Kind=kind,Lane=lane};map.Nodes.Add(node);if(previous!=null)previous.Next.Add(node.Id);return node;}
            // Weighted pick among matching events. For weights 1 and 3 and a roll of 2.5,
            // subtracting 1 leaves 1.5 and subtracting 3 leaves -1.5, so the second event wins.
            // The final return covers floating-point rounding. It throws when nothing matches.
            RouteEventPlan Event(int difficulty,params RouteEventKind[] kinds)
            {var choices=settings.Events.Where(e=>e&&e.CanAppearOnRoute&&e.Weight>0f&&kinds.Contains(e.Kind)).ToArray();if(choices.Length==0)throw new InvalidOperationException("Нет событий для быстрого маршрута: "+string.Join(", ",kinds));var value=random.NextDouble()*choices.Sum(e=>(double)e.Weight);foreach(var candidate in choices){value-=candidate.Weight;if(value<0)return RouteEventPlan.Generate(candidate,progression,difficulty,random);}return RouteEventPlan.Generate(choices[^1],progression,difficulty,random);}
            bool HasGun(EnemyEncounterPlan.Car car){var choice=car.Choice;var mount=choice.Prefab.GetComponent<WeaponMount>();return choice.Weapon||(mount&&mount.InstalledWeapon);}
            // Keeps the single locomotive, at most `guns` armed cars, and unarmed non-shield,
            // non-reactor cars up to `wagons` in total. With limits 3 and 1 that is the engine,
            // one gun and one support car. Levels are then capped, crew is trimmed, and crew whose
            // slot was removed move to the engine.
            void LimitEncounter(EnemyEncounterPlan plan,int wagons,int guns,int crew,int level)
            {var engine=plan.Cars.Single(car=>car.Choice.Kind==EnemyWagonKind.Locomotive);var weapons=plan.Cars.Where(car=>car!=engine&&HasGun(car)).Take(guns).ToArray();var support=plan.Cars.Where(car=>car!=engine&&!HasGun(car)&&car.Choice.Kind!=EnemyWagonKind.Shield&&car.Choice.Kind!=EnemyWagonKind.Reactor).Take(wagons-1-weapons.Length).ToArray();plan.Cars.RemoveAll(car=>car!=engine&&!weapons.Contains(car)&&!support.Contains(car));foreach(var car in plan.Cars)car.Level=Math.Min(car.Level,level);if(plan.Crew.Count>crew)plan.Crew.RemoveRange(crew,plan.Crew.Count-crew);foreach(var member in plan.Crew){if(!plan.Cars.Any(car=>car.SlotId==member.StartSlotId))member.StartSlotId=engine.SlotId;for(int i=0;i<member.SkillLevels.Length;++i)member.SkillLevels[i]=Math.Min(member.SkillLevels[i],level);}}
            var start=Node(0,RouteNodeKind.Start,null);start.Completed=true;map.Current=start;
            var first=Node(1,RouteNodeKind.Battle,start);first.Encounter=progression.Generate(1,random,true,false);LimitEncounter(first.Encounter,3,1,1,1);first.Encounter.ExtraMetal+=40;
            var firstShop=Node(2,RouteNodeKind.Shop,first);var chance=Node(3,RouteNodeKind.Event,firstShop);chance.Event=Event(1,RouteEventKind.DistressSignal,RouteEventKind.AbandonedTrain);
            var second=Node(4,RouteNodeKind.Battle,chance);second.Encounter=progression.Generate(2,random,true,false);LimitEncounter(second.Encounter,4,1,2,1);second.Encounter.ExtraMetal+=25;
            var shop=Node(5,RouteNodeKind.Shop,second);
            var depot=Node(6,RouteNodeKind.Event,shop,0f);depot.BranchLabel="Депо";depot.BranchHint="Обучение экипажа";depot.Event=Event(4,RouteEventKind.TrainingSimulator,RouteEventKind.WanderingSpecialist);
            var cargo=Node(6,RouteNodeKind.Event,shop,1f);cargo.BranchLabel="Грузовая станция";cargo.BranchHint="Оружие или металл";cargo.LongDetour=true;cargo.Event=Event(4,RouteEventKind.AbandonedTrain,RouteEventKind.SupplyDepot);
            // Linking cargo to the boss after depot makes both branches converge.
            var boss=Node(7,RouteNodeKind.Boss,depot);boss.Encounter=RouteMapPlan.GenerateBoss(settings,random);LimitEncounter(boss.Encounter,5,2,2,2);cargo.Next.Add(boss.Id);
            return map;
        }
    }
}
