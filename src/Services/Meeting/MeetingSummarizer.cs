/*
 * Produces raw summary text by handing the transcript, and any previous summary, to the AI service
 * together with the system prompt from settings.
 */
namespace Torveto.Services.Meeting;

/// <summary>
/// LLM 会议纪要生成：把转写全文（和已有纪要）交给 AI 服务，返回纪要原文。
/// 已有纪要时做增量更新。
/// </summary>
public class MeetingSummarizer : IMeetingSummarizer
{
    // 增量更新（保留之前的结论）
    public const string DefaultSystemPrompt =
        "你是会议纪要整理器。只输出下面这个结构，不要寒暄、不要开头说明、不要逐字复述转录。\n" +
        "## 会议主题\n一句话，20 字以内。\n" +
        "## 关键决定\n- 最多 3 条，每条 30 字以内；没有写“无”。\n" +
        "## 待办事项\n- 谁 / 做什么 / 何时；最多 5 条，没有写“无”。\n" +
        "## 讨论要点\n- 最多 5 条，每条 30 字以内。\n" +
        "## 未决问题\n- 最多 3 条，没有写“无”。\n\n" +
        "删除“嗯、啊、然后、就是、那个”等口头禅和重复句。已有纪要时增量更新，保留仍然有效的结论和待办。";

    private readonly AiService _ai;

    public MeetingSummarizer(AiService ai)
    {
        _ai = ai;
    }

    public async Task<string> GetRawAsync(
        string fullTranscript,
        string? previousSummary,
        CancellationToken cancellationToken)
    {
        // Settings are reloaded on every call, so a prompt edited mid-meeting applies to the next
        // summary.
        var settings = MeetingSettings.Load(out _);

        return await _ai.RunMeetingSummaryAsync(
            fullTranscript, previousSummary, settings.SystemPrompt, cancellationToken);
    }
}
