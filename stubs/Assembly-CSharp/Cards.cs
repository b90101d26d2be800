// Stand-in for the game's cards: card info and stats, the pick (CardChoice) with its spawned
// cards and hover visuals, and the card bars that show each team's cards.
using System.Collections.Generic;
using UnityEngine;

public class CardInfoStat
{
    public string stat;
    public string amount;
    public bool positive;
}

public class CardInfo : MonoBehaviour
{
    public string cardName;
    public CardInfoStat[] cardStats;
    public CardInfo sourceCard;
}

public class CardVisuals : MonoBehaviour
{
    public bool isHovered;
    public bool isSelected;
}

public enum PickerType
{
    Team,
    Player
}

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public bool IsPicking;
    public int pickrID;
    public PickerType pickerType = PickerType.Player;
    // Every card the game knows, as the pick draws from them.
    public CardInfo[] cards = new CardInfo[0];
    public List<GameObject> spawnedCards = new List<GameObject>();
    // Index into spawnedCards of the card the picker's cursor is on; -1 for none.
    public int currentlySelectedCard = -1;

    private void Awake() => instance = this;

    // A spawned copy's source is the known card of the same name.
    public CardInfo GetSourceCard(CardInfo card)
    {
        foreach (CardInfo c in cards)
            if (c != null && c.cardName == card.cardName) return c;
        return null;
    }
}

public class CardBarHandler : MonoBehaviour
{
    public static CardBarHandler instance;
    // One bar a team, indexed by team ID: the bars under this object, in order.
    private CardBar[] cardBars;

    private void Awake()
    {
        instance = this;
        cardBars = GetComponentsInChildren<CardBar>(true);
    }
}

public class CardBar : MonoBehaviour { }

public class CardBarButton : MonoBehaviour
{
    public CardInfo card;
}
