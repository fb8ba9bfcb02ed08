/*
 * Holds the built-in Chinese help text as a fixed, ordered list of topics, each a title with
 * heading-and-text entries, and filters that list with a whitespace-separated query. Topics is
 * built once when the type is first used and never changes. Search only reads it and returns
 * either the list itself or a filtered copy in the same order.
 */
namespace DouyinInteraction.Core.Presentation;

/// <summary>
/// Has no state besides the Topics list, so Search can be called from any thread without setup.
/// </summary>
public static class UsageGuide
{
    /// <summary>
    /// Returns the topics in their declared order, keeping only those that match. A null, empty or
    /// whitespace-only query gives back the Topics object itself. Any other query gives a new
    /// array, which may be empty when nothing matches. Because All stops at the first word that is
    /// absent, a topic is dropped as soon as one word misses. The joined text is rebuilt for each
    /// word of each topic, not cached.
    /// </summary>
    public static IReadOnlyList<UsageGuideTopic> Search(string? query)
    {
        // A null separator array splits on every Unicode whitespace character, which covers tabs,
        // newlines and the full-width ideographic space. RemoveEmptyEntries drops the empty pieces
        // left by runs of spaces. For example, "  OBS  声卡 " becomes ["OBS", "声卡"]. Chinese text
        // has no spaces between words, so "小号登录" stays one word and must appear as that exact run
        // of characters.
        var words = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // No usable words means no filter, so the caller sees every topic. This is also what a
        // blank search box shows.
        if (words.Length == 0)
        {
            return Topics;
        }

        // Every word must hit, not just any one. The searched text is the title, then each entry's
        // heading and text, joined with spaces. A word never contains whitespace, so it cannot
        // match across the boundary between two of those pieces. OrdinalIgnoreCase folds case
        // only: "obs" finds "OBS", but a full-width "＃" does not find "#".
        // ToArray fixes the result, so enumerating it again does not rerun the scan.
        return Topics.Where(topic => words.All(word =>
            (topic.Title + " " + string.Join(" ", topic.Entries.Select(entry => entry.Heading + " " + entry.Text)))
            .Contains(word, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    /// <summary>
    /// Array.AsReadOnly wraps the array from the collection expression, so callers cannot add,
    /// remove or replace topics through this property. Declaration order is both the display order
    /// and the order Search returns. For example, the query "OBS 声卡" keeps only 音频设置 and 常见问题. Only
    /// entries under those titles contain both OBS and 声卡: "直播伴侣、OBS 或硬件声卡" and "OBS 或声卡". Topic
    /// titles, entry headings and entry texts are all searched, so editing any of them changes
    /// which queries find a topic.
    /// </summary>
    public static IReadOnlyList<UsageGuideTopic> Topics { get; } = Array.AsReadOnly([
        new UsageGuideTopic("首次使用", [
            new UsageGuideEntry("安装和准备","支持 Windows 10、Windows 11。建议至少 8GB 内存，多小号或同时运行直播软件时推荐 16GB 或以上。安装 Edge 或 Chrome。下载安装版 EXE，按向导选择软件目录，可创建桌面快捷方式。不要在压缩包内运行，也不要在运行中移动软件目录。"),
            new UsageGuideEntry("先选使用方式","需要商品讲解、文字场控、自动回复或语音功能：选择平台、激活授权、保存相应设置，然后在主界面点击运行并完成主号登录。只需要小号互动：直接进入小号互动，填写兜底直播间链接，配置小号和话术后点击小号卡片中的开始，不需要主界面运行。"),
            new UsageGuideEntry("先少量验证","先用一条真实、合规的话术和一个小号验证，再增加规则或账号。请遵守平台规则和发送频率限制，不编造购买、使用体验或其他用户身份；自动互动不能保证平台一定展示或送达。"),
        ]),
        new UsageGuideTopic("激活与续费", [
            new UsageGuideEntry("输入激活码","点击左下角授权时间或未激活文字，按弹窗填写激活码。有效授权会显示授权至日期；右上角显示软件未激活时，先检查授权，不要反复购买。同一程序中的主号、小号共用本程序授权，小号不需要再次输入激活码。"),
            new UsageGuideEntry("扫码续费","点击左下角续费，选择窗口展示的套餐，使用微信扫描付款二维码。付款成功后等待程序确认并刷新到期时间，无需手动复制激活码。提前续费按服务端规则叠加剩余有效期；套餐金额与资格以续费窗口实时显示为准。付款后暂未更新时先检查网络并联系支持，不要重复付款。"),
            new UsageGuideEntry("授权文件与多开","软件目录根部的 license.dat 是授权文件，备份时连同整个 app_data 一起保留，不要手工编辑。每个独立软件目录使用各自激活码；同一台电脑多开时分别安装到不同目录，不共用浏览器资料。复制授权文件不等于获得另一份授权。"),
        ]),
        new UsageGuideTopic("主界面与登录", [
            new UsageGuideEntry("运行、暂停和浏览器","点击运行，程序打开所选平台浏览器并检查登录状态；未登录时等待扫码。登录成功后才开始所启用的主号功能。暂停停止主号自动任务并保留浏览器；继续会重新开始任务。隐藏浏览器只是隐藏窗口，不代表暂停，任务仍可能发送；再次点击显示浏览器可查看页面。"),
            new UsageGuideEntry("直播中控与数据","程序从直播中控台获取实际直播大屏地址，读取销售额、在线人数和直播时长。未开播或暂未读到数据时可能显示 --。不要将直播大屏网址当作小号观众入口；主号与小号分别登录。登录失效后按扫码页重新登录，程序会尝试恢复中控和直播间入口。"),
            new UsageGuideEntry("仅开启需要的模块","讲解设置、文字场控、文字回复分别有开关；不需要的功能请关闭并保存。使用说明不要求登录，可在运行中打开。右上角业务状态不代表每个模块都已开启，请同时检查对应设置页和系统日志。"),
        ]),
        new UsageGuideTopic("商品讲解", [
            new UsageGuideEntry("单品与指定编号","在讲解设置选择模式，填写商品编号和弹窗、取消间隔并保存。单品模式针对所填编号操作。请使用中控台当前显示的编号，不是商品名称、商品 ID 或最初添加顺序。商品插入、删除或排序后，检查设置中的编号是否仍是目标商品。"),
            new UsageGuideEntry("范围循环与自动过品","范围循环设置起止编号及讲解时长；自动过品按页面对应的商品列表、时长和重复次数配置。先确认商品已上架且中控台有讲解按钮，再点击主界面运行。保存后关注日志，确认实际循环和商品匹配情况。不要将隐藏浏览器当成停止讲解。"),
        ]),
        new UsageGuideTopic("文字场控与置顶", [
            new UsageGuideEntry("编写和保存话术","在文字场控填写完整话术，一行一条，设置最小、最大发送间隔后保存。直接输入正文，不要在每行开头加 # 或 ＃，也不要复制格式提示。程序会对部分格式错误自动纠正并提示，无法纠正的内容需要修改后再保存。启用文字场控并点击主界面运行后循环发送。"),
            new UsageGuideEntry("发布后置顶","在需要置顶的话术前勾选复选框，可勾选多条。轮到该话术发送时，程序尝试勾选网页输入区的发布后置顶再发布；实际是否支持及展示取决于平台权限和网页状态。没有勾选的话术不会主动请求置顶；置顶失败请查看日志，不要只看本地发送记录。"),
            new UsageGuideEntry("AI 辅助生成","点击 AI，填写真实商品信息，生成后先预览、检查承诺和敏感表述，再确认加入并保存。AI 生成需要网络和有效服务，失败时可以手动填写；它与本地语音识别不是同一功能。"),
        ]),
        new UsageGuideTopic("文字回复", [
            new UsageGuideEntry("从预设修改","进入文字回复，先选用适合业务的预设问题和答案，再改成实际发货、运费、售后规则。每条填写常见问题及回复内容，保存并启用回复，再在主界面运行。不要承诺无法保证的时间，也不要把所有问题放在同一条规则里。"),
            new UsageGuideEntry("按意图区分问题","将几天发货、多久寄出放在售前发货规则；我拍的怎么还没发货放在催发货规则。填写多种常见问法能帮助本地语义模型区分意图。不确定或未命中时可能不回复，不会替你查询真实订单；涉及订单应引导联系订单客服。请用具体问法测试，不依赖一个过宽关键词覆盖所有含义。"),
            new UsageGuideEntry("批量文本格式","批量编辑时可用：多少钱 价格 ---- 亲，价格以商品页面为准。每行一条完整规则，分隔符左侧是问法或关键词，右侧是回答；不要漏回答，不要仅填井号，也不要把一条规则拆成多行。优先使用页面逐条编辑和预设，避免手写分隔格式。"),
        ]),
        new UsageGuideTopic("语音场控", [
            new UsageGuideEntry("配置主播唤醒","先在音频设置选好主播麦克风和输出设备并保存。进入语音场控，新增指令或选发货、运费、优惠示例，填写指令名称、主播触发说法，导入对应 WAV 或 MP3 预制录音，设置冷却秒数。勾选该指令及启用麦克风语音场控，保存后在主界面运行。"),
            new UsageGuideEntry("触发与测试","主播说出配置中的触发表达后，程序本地识别并匹配录音。先在安静环境测试几种真实表达，再用于直播。麦克风要选主播真实讲话的输入，不要选只含桌面音乐的设备。同一指令冷却期间不会反复触发。响应时间受设备、口音、噪声、模型冷启动和播放排队影响，不保证所有电脑均在一秒内。"),
            new UsageGuideEntry("避免串音和误触发","播放或试听录音期间暂停识别，避免录音自己触发下一条。不要把每段日常聊天都作为唤醒词。语音停止按钮会清空播放队列；主程序暂停或授权失效也会停止语音。语音场控不是按时间循环播报，需要检测主播触发内容。"),
        ]),
        new UsageGuideTopic("语音回复", [
            new UsageGuideEntry("将答案绑定录音","先在文字回复建立并保存问题规则，再进入语音回复。对各条问题选择仅文字、仅语音或文字加语音，导入对应 WAV / MP3 并试听。勾选启用语音回复、保存，再在主界面运行。只有识别到对应公屏问题且满足回复条件，才播放预制录音，不会自动把任意文本合成为语音。"),
            new UsageGuideEntry("问题修改与录音","修改回复问法后，请重新检查并绑定录音；不要假定旧问题的录音会自动匹配新问题。仅语音的规则需要有效录音文件。已导入录音会复制到当前软件数据目录，更新时会保留；删除或迁移整个数据目录仍会导致录音不可用。"),
            new UsageGuideEntry("队列与状态","已有语音播放时新语音排队，不强行打断；队列满或等待过久会丢弃，避免过时回复。默认最多等待三条、超过三十秒丢弃。请查看播放、监听、等待或异常状态及日志，不要把规则命中等同于观众已经听到。"),
        ]),
        new UsageGuideTopic("音频设置", [
            new UsageGuideEntry("选择设备","主播麦克风用于语音场控识别，语音输出设备用于播放录音。选择设备和音量后点击保存。设备插拔后可刷新列表；显示设备断开时重新选择。语音场控、语音回复、音频设置各自保存，切换页面保留未保存编辑，但未保存内容不会立即生效。"),
            new UsageGuideEntry("让直播观众听到","本机能听到不等于观众能听到。需要在直播伴侣、OBS 或硬件声卡中接入所选输出设备的音频，再通过实际直播监听验证。软件不会自动安装虚拟声卡，也不会替你修改系统默认设备或麦克风权限。先小音量试听，避免回声和啸叫。"),
            new UsageGuideEntry("隐私和网络","主播语音识别在本机运行，不依赖每句话调用云端大模型，不保存整段麦克风录音。AI 话术生成仍需要网络。首次加载模型可能较慢；缺少模型或运行库时，使用官网完整安装包修复，不要只替换单个 EXE。"),
        ]),
        new UsageGuideTopic("小号独立互动", [
            new UsageGuideEntry("无需主界面运行","选择平台并确认本程序授权有效。进入小号互动，填写观众端兜底直播间链接，例如 https://live.douyin.com/123456789，填写评论话术及最小、最大发送间隔，添加并启用小号，保存。然后点击任意小号卡片中的开始。主号未运行时，不会启动主号登录、讲解、场控或自动回复。"),
            new UsageGuideEntry("登录和队列","点击开始会准备该小号浏览器；未登录时出现扫码页，待用户扫码成功后进入手填直播间。随后整个队列按间隔轮流使用已勾选启用的小号，不是每个账号都同时发送。点击开始的账号会自动启用；其他未启用账号不参与。无需每个账号都点一次开始，但各账号都必须保持可用登录。"),
            new UsageGuideEntry("暂停与主号状态","独立队列不会因为主号未登录、未开播、暂停或异常而停止，也不会在主号随后运行时擅自换到主号直播间。停止某个账号可暂停该账号；关闭小号互动会暂停队列。退出软件会停止。授权失效仍会阻止发送，不能用独立模式绕过激活。"),
            new UsageGuideEntry("正确填写直播间","优先使用浏览器可打开的观众直播间链接，不要填中控台、罗盘大屏、商品或登录网址。独立模式不自动查询主号来弥补空链接。修改链接后保存并重新准备账号，核对浏览器实际进入的直播间。请只使用有权管理的账号，发送真实合规内容。"),
        ]),
        new UsageGuideTopic("小号联动与多开", [
            new UsageGuideEntry("跟随主号","先在主界面运行并完成主号登录，再启用小号互动。正常联动模式优先获取主号真实直播间入口，自动获取失败时才使用兜底链接；主号下播、掉线或暂停时联动队列会暂停。希望只用手填链接时，请在主号未运行的情况下从小号卡片开始独立互动。"),
            new UsageGuideEntry("账号按钮","登录用于检查登录并等待扫码；开始用于准备该账号并启动互动队列；停止用于暂停该账号；显示/隐藏用于切换该账号浏览器窗口，不会代替登录或停止任务；移除前先确认不再使用。发送倒计时表示等待轮到该账号，不代表立即发送。"),
            new UsageGuideEntry("多开隔离","多个直播间分别安装到不同目录，每份程序使用自己的激活码、设置、主号/小号浏览器资料。不要同时从同一个目录启动两份程序，也不要运行中复制或共享浏览器数据。手机端同一小号进入其他直播间可能顶掉网页观看，程序识别到继续看播时会尝试恢复。"),
        ]),
        new UsageGuideTopic("更新、日志与工具", [
            new UsageGuideEntry("升级不要换目录","点击左下角检查更新，按提示执行；也可下载官网安装版，先关闭旧软件再选择原软件目录升级。3.5.3 及更早版本应使用完整安装包过渡，不要只覆盖 EXE。升级前建议备份整个软件目录，尤其 license.dat 和 app_data。不要删除原文件夹后重装，也不要把安装到新目录误认为原目录升级。"),
            new UsageGuideEntry("导出诊断日志","遇到问题先记录时间、平台、账号状态和失败步骤，在主界面的系统日志区域点击导出日志，选择保存位置，将生成的诊断 ZIP 发给可信技术支持。诊断可能含业务话术和公开直播地址，不要公开传播。日志不会上传原浏览器 Cookie 或授权文件。启动不了时使用包内启动诊断.cmd，按终端提示查找生成 ZIP。"),
            new UsageGuideEntry("电商工具、反馈建议","电商工具提供对应平台的辅助入口，打开后仍需按目标页面要求登录和操作，不代表软件自动完成该网站任务。反馈建议可提交问题和改进想法；故障反馈请同时说明版本、平台、发生时间并附诊断包，不要提交密码或验证码。"),
        ]),
        new UsageGuideTopic("常见问题", [
            new UsageGuideEntry("小号能单独使用吗？","可以。主号未运行时，填写有效兜底链接、保存话术，点击任意小号的开始即可。不要再为此点击主界面运行。"),
            new UsageGuideEntry("多个小号要逐个点开始吗？","不需要。任意账号开始成功后会启动所有已启用账号的轮流发送队列；每个账号仍须完成自己的登录。只想一个账号参与时，取消其他账号的启用。"),
            new UsageGuideEntry("倒计时结束为什么没有发出？","检查全局互动开关、账号启用、授权有效期、录入话术是否为空、真实直播间是否正确、登录是否有效，以及网页有无评论输入框。查看日志中的发送结果和失败原因；平台限流、验证码或禁言不能靠重复点开始解决。"),
            new UsageGuideEntry("小号在直播间却提示未登录？","能看直播不代表能发表评论。点击显示，检查输入框是否要求登录；点击登录并由本人扫码，不要把主号登录状态当作小号登录状态。若网页明确已登录仍误判，导出日志联系支持。"),
            new UsageGuideEntry("页面显示账号在其他地方进入直播间怎么办？","这是同账号观看被其他端顶出。程序会尝试点击继续看播；也可显示小号浏览器后手动点击，并避免手机同时用该账号进入别的直播间。"),
            new UsageGuideEntry("浏览器隐藏后不工作了吗？","隐藏不等于暂停。请看任务开关、倒计时和日志，不要仅按浏览器是否可见判断。需要停止时使用暂停或关闭小号互动。"),
            new UsageGuideEntry("提示 Target page, context or browser has been closed？","表示自动化连接使用的页面或浏览器已关闭，不是激活错误。新版会尝试重建会话或替换崩溃页面；反复发生时导出日志。要查最初浏览器为何崩溃，还需对应的系统异常码或取证记录，不能仅凭这句话认定内存不足。"),
            new UsageGuideEntry("有声音但观众听不到？","先在音频设置确认输出设备，再检查直播伴侣、OBS 或声卡是否采集该设备。用实际直播监听验证；本机试听成功不能证明推流声音正确。"),
            new UsageGuideEntry("语音场控不触发或误触发怎么办？","确认主界面已运行、语音总开关及规则都已勾选并保存，麦克风有实际声音，录音存在，规则不在冷却期；检查触发说法和噪声。不要启用不需要的宽泛唤醒词。"),
            new UsageGuideEntry("话术前面能加井号吗？","直接填写正文即可，不要刻意加 #。部分错误会自动纠正并提示，无法纠正时须按错误行修改。批量回复文本要有问题、分隔符和回答；初次使用优先从预设逐条修改。"),
            new UsageGuideEntry("升级后显示未激活或设置不见了？","先核对是否打开了原软件目录、选择了原平台以及使用原 Windows 用户。不要清理 license.dat、app_data 或浏览器目录，也不要重复购买。保留原目录并导出诊断包，由支持核查授权和数据路径。"),
            new UsageGuideEntry("发货类问题为什么答非所问？","把售前多久发货与售后催发货分开建规则，各自补充问法和准确答案。模型不会查询真实订单，售后问题应引导订单客服。若录音对应错误，检查语音回复绑定的问题是否被改过。"),
        ]),
    ]);
}
