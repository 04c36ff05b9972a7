// A stand-in for an Elasticsearch 7 server, not Elasticsearch: see ElasticsearchStandIn.cs.
Elasticsearch.StandIn.ElasticsearchStandIn.Build(args).Run();
