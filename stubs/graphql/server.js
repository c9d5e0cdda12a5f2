// Stand-in for the GraphQL host that the library posts its queries to: serves the partners in
// partners.json at http://127.0.0.1:$GRAPHQL_PORT/graphql (default port 4000).
const http = require('http');
const { buildSchema } = require('graphql');
const { createHandler } = require('graphql-http/lib/use/http');
const partners = require('./partners.json');

const schema = buildSchema(`
  type Partner { nr: String, name: String, city: String }
  type Query { partner(nr: String!): Partner, partners: [Partner] }
`);
const rootValue = {
  partner: ({ nr }) => partners.find((p) => p.nr === nr),
  partners: () => partners,
};
const handler = createHandler({ schema, rootValue });
const port = process.env.GRAPHQL_PORT || 4000;

http
  .createServer((req, res) => {
    if (req.url.startsWith('/graphql')) handler(req, res);
    else res.writeHead(404).end();
  })
  .listen(port, '127.0.0.1', () => console.log(`GraphQL stand-in at http://127.0.0.1:${port}/graphql`));
