/*
 * Edits one proposed design port as four text properties plus an Include flag, and Build turns the
 * edited properties back into a new proposal. The constructor copies the proposal's fields, and
 * Include always starts true. Id, Current and CanExclude are fixed at construction. HasCurrent is
 * true only when Current is non-empty. Include's setter does not consult CanExclude.
 */
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

public sealed class SpecificationPortEditor : SpecificationViewForm
{
    private string _name;
    private string _direction;
    private string _signalType;
    private string _domain;
    private bool _include;

    public SpecificationPortEditor(
        SpecificationPortProposal proposal,
        DesignPortId? id = null,
        string current = "",
        bool canExclude = true)
    {
        _name = proposal.Name;
        _direction = proposal.Direction;
        _signalType = proposal.SignalType;
        _domain = proposal.Domain;
        _include = true;
        Id = id;
        Current = current;
        CanExclude = canExclude;
    }

    public DesignPortId? Id { get; }
    public string Current { get; }
    public bool HasCurrent => Current.Length != 0;
    public bool CanExclude { get; }
    public string Name
    {
        get => _name;
        set => this.Set(ref _name, value);
    }
    public string Direction
    {
        get => _direction;
        set => this.Set(ref _direction, value);
    }
    public string SignalType
    {
        get => _signalType;
        set => this.Set(ref _signalType, value);
    }
    public string Domain
    {
        get => _domain;
        set => this.Set(ref _domain, value);
    }
    public bool Include
    {
        get => _include;
        set => this.Set(ref _include, value);
    }
    /// <summary>
    /// Only the four text properties are carried over; Include, Id and Current are not part of the
    /// result.
    /// </summary>
    public SpecificationPortProposal Build() => new(Name, Direction, SignalType, Domain);
}
