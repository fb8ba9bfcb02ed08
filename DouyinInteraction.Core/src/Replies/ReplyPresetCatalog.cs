/*
 * Supplies fixed, locally defined reply presets: Names lists the two preset names, and Get maps a
 * name to an ordered list of rules, each built by Rule from a set of question phrases, one reply
 * text and an optional intent label.
 */
using DouyinInteraction.Core.Models;

namespace DouyinInteraction.Core.Replies;

/// <summary>
/// 提供本地回复预设。
/// </summary>
public static class ReplyPresetCatalog
{
    public static IReadOnlyList<string> Names { get; } = ["电商商品", "团购到店"];

    /// <summary>
    /// Only the exact string "团购到店" selects the group-buy rules; every other name, including null
    /// or unknown text, falls back to the e-commerce list, and each call builds new list instances.
    /// </summary>
    public static IReadOnlyList<ReplyRule> Get(string name) => name switch
    {
        "团购到店" =>
        [
            Rule(["怎么买", "怎么下单", "团购怎么买"],
                "点击直播间商品入口，选择合适的套餐下单，购买前请查看使用规则。"),
            Rule(["多少钱", "价格", "有什么优惠"],
                "套餐价格和优惠以商品页及结算页显示为准。"),
            Rule(["需要预约吗", "怎么预约", "预约方式"],
                "请查看套餐页的预约要求，并按页面所示方式联系门店确认。"),
            Rule(["门店地址", "店在哪里", "怎么去"],
                "可在团购商品详情查看适用门店地址，出发前请确认所选套餐适用该门店。"),
            Rule(["几点营业", "营业时间", "周末营业吗"],
                "营业时间请以门店页面公示为准，节假日前建议联系门店确认。"),
            Rule(["有效期", "什么时候到期", "周末能用吗"],
                "有效期、适用日期和使用限制请查看您购买套餐的使用规则。"),
            Rule(["怎么核销", "怎么使用", "到店怎么用"],
                "请先查看套餐使用说明，到店后通过订单页出示核销凭证给门店工作人员。"),
            Rule(["能退款吗", "怎么退款", "退不了款"],
                "请在订单页查看退款条件并提交申请；有疑问可联系平台或门店客服。",
                "退换退款")
        ],
        _ =>
        [
            Rule(["多少钱", "价格", "有什么优惠"],
                "商品价格和优惠以直播间商品页及结算页显示为准。"),
            Rule(["怎么买", "怎么下单", "在哪买"],
                "点击直播间商品入口，选择商品和规格后下单，购买前请查看详情。"),
            Rule(["几天发货", "什么时候发货", "多久发货"],
                "具体发货时间以商品页的发货承诺为准，下单前请查看。",
                "售前发货"),
            Rule(["我拍的怎么还没发货", "怎么还不发货", "催发货"],
                "抱歉让您久等了，请通过订单页联系店铺客服核实发货进度。",
                "催发货"),
            Rule(["快递到哪了", "物流不更新", "查物流"],
                "请在订单详情查看物流进度，长时间未更新可联系店铺客服核实。",
                "物流查询"),
            Rule(["包邮吗", "运费多少", "发不发新疆"],
                "配送范围和运费以商品页及结算页面显示为准。",
                "运费"),
            Rule(["怎么退货", "怎么退款", "能换货吗"],
                "请通过订单页申请售后，具体退换条件以商品页及平台规则为准。",
                "退换退款"),
            Rule(["什么规格", "有多大", "怎么选规格"],
                "请查看商品页的规格说明，并选择适合自己的规格下单。")
        ]
    };

    /// <summary>
    /// The questions array is passed as both the first and the fourth constructor argument, and
    /// rules given no intent get null.
    /// </summary>
    private static ReplyRule Rule(string[] questions, string reply, string? intent = null) =>
        new(questions, reply, intent, questions);
}
