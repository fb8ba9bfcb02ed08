/*
 * Sorts customer comment text into a small set of shipping and after-sale reply intents, and
 * provides vector helpers for semantic matching. SafetyIntent applies ordered keyword checks to a
 * text. RuleIntent runs those checks over a rule's normalized keywords and examples to get a
 * single intent or a conflict marker. Prototypes holds sample sentences per intent, and its keys
 * are the intents IsKnown accepts. Normalize scales vectors to unit length, so Cosine can use a
 * plain dot product.
 */
using DouyinInteraction.Core.Text;

namespace DouyinInteraction.Core.Replies;

internal static class ReplyVectors
{
    /// <summary>
    /// Rejects vectors with the wrong dimension, NaN or infinity, or a near-zero norm, and sums in
    /// double. For example, components 3 and 4 with the rest zero give norm 5 and become 0.6 and
    /// 0.8.
    /// </summary>
    internal static float[] Normalize(float[] vector)
    {
        if (vector.Length != BgeReplyEncoder.Dimensions || vector.Any(value => !float.IsFinite(value)))
            throw new InvalidDataException("无效的语义向量");
        var norm = Math.Sqrt(vector.Sum(value => (double)value * value));
        if (norm < 1e-12) throw new InvalidDataException("语义向量长度为零");
        return vector.Select(value => (float)(value / norm)).ToArray();
    }
    internal static double Cosine(float[] left, float[] right)
    {
        double sum = 0;
        // Loops over the left vector's length and assumes both inputs are already unit vectors.
        // The clamp absorbs rounding just past ±1.
        for (var i = 0; i < left.Length; i++) sum += (double)left[i] * right[i];
        return Math.Clamp(sum, -1, 1);
    }
}

public static class ReplyIntents
{
    public const string PresaleShipping = "售前发货";
    public const string UrgeShipping = "催发货";
    public const string Logistics = "物流查询";
    public const string ShippingFee = "运费";
    public const string Refund = "退换退款";
    public const string Generic = "";
    /// <summary>
    /// The leading "!" keeps this value out of Prototypes, so IsKnown returns false for it.
    /// </summary>
    internal const string Conflicting = "!conflicting";

    public static bool IsKnown(string intent) => string.IsNullOrEmpty(intent) || Prototypes.ContainsKey(intent);
    internal static string RuleIntent(DouyinInteraction.Core.Models.ReplyRule rule)
    {
        // An explicit intent wins over keyword inference, and an unknown explicit intent becomes
        // Conflicting.
        if (!string.IsNullOrWhiteSpace(rule.Intent)) return IsKnown(rule.Intent) ? rule.Intent : Conflicting;
        var intents = rule.Keywords.Concat(rule.Examples ?? Array.Empty<string>())
            .Select(text => SafetyIntent(TextNormalizer.NormalizeCommentText(text)))
            .Where(intent => intent != Generic).Distinct().ToArray();
        // No specific intent yields Generic, exactly one is returned as is, and two or more yield
        // Conflicting.
        return intents.Length switch { 0 => Generic, 1 => intents[0], _ => Conflicting };
    }
    internal static string SafetyIntent(string text)
    {
        var refund = Has(text, "退款", "退货", "换货", "售后", "退换", "取消订单", "退钱", "退回", "发错货", "商品坏", "质量问题");
        var fee = Has(text, ShippingFee, "邮费", "包邮", "免邮", "快递费", "配送费");
        var query = Has(text, "物流", "单号", "到哪", "没收到", "未收到", "几天到", "多久到", "送到", "签收", "快递不动", "快递到了");
        var fulfillment = Has(text, "发货", "寄出", "出库", "寄货", "发出", "现货", "预售");
        var existingOrder = Has(text, "已下单", "已经下单", "下单了", "昨天", "前天", "上周", "好几天了", "三天了", "一直", "待发货", "不发货", "没发货", "未发货", "还不发", "还没发", "还没寄", "还不寄", "催", "发货了吗", "发货了没", "发没发", "我的订单");
        // An existing-order cue overrides hypothetical wording.
        var hypothetical = Has(text, "如果", "准备", "想买", "现在下单", "现在买", "今天买", "还没买", "拍下后", "下单后", "买了以后", "买了之后", "付款后", "付款之后") && !existingOrder;
        var customerOrder = existingOrder || (!hypothetical && Has(text, "拍了", "拍的", "买了", "买的", "买完", "已付款", "订单", "我的"));
        // Check order matters. "退款到哪了" has refund and query terms but neither 退回 nor 退货, so it
        // returns Conflicting.
        if (refund) return fulfillment || (query && !Has(text, "退回", "退货")) ? Conflicting : Refund;
        if (fee && (fulfillment || query)) return Conflicting;
        if (fee) return ShippingFee;
        if (query && fulfillment && !Has(text, "已发货", "已经发货", "发货后")) return Conflicting;
        if (query) return Logistics;
        // "现在下单什么时候发货" is hypothetical, so customerOrder is false and the result is
        // PresaleShipping.
        if (fulfillment) return customerOrder ? UrgeShipping : PresaleShipping;
        if (customerOrder && Has(text, "没动静", "还没寄", "还不寄", "等了", "好几天", "三天", "四天")) return UrgeShipping;
        // Leftover parcel or order words with no settled intent count as ambiguous, not generic.
        return Has(text, "快递", "包裹", "订单", "没寄", "不寄", "没收到货") ? Conflicting : Generic;
    }
    /// <summary>
    /// Matches exact ordinal substrings with no normalization here.
    /// </summary>
    static bool Has(string text, params string[] terms) => terms.Any(term => text.Contains(term, StringComparison.Ordinal));

    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Prototypes { get; } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            [PresaleShipping] = ["现在下单什么时候发货", "买了以后几天可以寄出", "拍下多久安排发货", "还没买想问发货时间", "今天买什么时候能发", "这个是现货还是预售"],
            [UrgeShipping] = ["我已经下单好几天了怎么还不发货", "昨天拍的今天还没寄出", "订单一直待发货帮我催一下", "买完这么久了还没动静", "付款之后一直没有安排出库", "能不能催一下我的订单赶紧寄出"],
            [Logistics] = ["我的快递到哪里了", "已经发货但是一直没收到", "物流怎么一直没有更新", "包裹什么时候能送到", "快递单号在哪里查询", "签收了但我没拿到包裹"],
            [ShippingFee] = ["这个包邮吗", "寄过来运费多少钱", "偏远地区邮费怎么算", "新疆能不能免邮", "需要另外付快递费吗", "配送费用是多少"],
            [Refund] = ["我要退货退款怎么申请", "收到货不合适能换吗", "退款的钱什么时候到账", "买错了想取消订单", "商品坏了怎么售后", "退回去的邮费谁承担", "发错货了怎么办"],
            [Generic] = ["这个价格多少钱", "有什么优惠活动", "怎么买在哪里下单", "商品链接在几号", "这个有多大尺码", "都有什么颜色", "这个产品怎么样有什么效果", "门店地址在哪里", "是不是正品", "今天的天气真不错", "主播你好", "一次做下来要多久时间"]
        };
}
